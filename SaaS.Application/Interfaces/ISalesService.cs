/*
 * Covers the sales side: the customer master, sales invoices and receipts collected from
 * customers, all asynchronous and cancellable. Customers and invoices are fetched singly by public
 * Guid, while invoice listing filters by integer customer id and invoice status.
 * CreateReceiptAsync returns the CustomerReceipt domain entity rather than a DTO, unlike the
 * customer and invoice create methods.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SaaS.Application.DTOs;
using SaaS.Domain.Entities;
using SaaS.Domain.Enums;

namespace SaaS.Application.Interfaces
{
    public interface ISalesService
    {
        // Customer Management
        Task<List<CustomerDto>> GetCustomersAsync(string? searchTerm = null, CancellationToken cancellationToken = default);
        Task<CustomerDto> GetCustomerByPublicIdAsync(Guid publicId, CancellationToken cancellationToken = default);
        Task<CustomerDto> CreateCustomerAsync(CreateCustomerDto dto, CancellationToken cancellationToken = default);

        // Sales Invoices Management
        Task<List<SalesInvoiceDto>> GetInvoicesAsync(int? customerId = null, InvoiceStatus? status = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// Single-invoice lookup takes the public Guid, whereas GetInvoicesAsync above filters by
        /// integer customer id.
        /// </summary>
        Task<SalesInvoiceDto> GetInvoiceByPublicIdAsync(Guid publicId, CancellationToken cancellationToken = default);
        
        // Draft mutation, Posting, cancellation operations
        Task<SalesInvoiceDto> CreateInvoiceAsync(CreateSalesInvoiceDto dto, CancellationToken cancellationToken = default);
        /// <summary>
        /// Posting and cancelling return only a bool, so callers needing the updated invoice must
        /// fetch it again.
        /// </summary>
        Task<bool> PostInvoiceAsync(Guid publicId, CancellationToken cancellationToken = default);
        Task<bool> CancelInvoiceAsync(Guid publicId, string reason, CancellationToken cancellationToken = default);

        // Manual Receipt Collection
        Task<CustomerReceipt> CreateReceiptAsync(CreateCustomerReceiptDto dto, CancellationToken cancellationToken = default);
    }
}
