/*
 * Covers purchasing: the vendor master, purchase bills and cash paid out to vendors, all
 * asynchronous and cancellable. Vendors and bills are fetched singly by public Guid, while bill
 * listing filters by integer vendor id and bill status. CreatePaymentAsync returns the
 * VendorPayment domain entity rather than a DTO, unlike the vendor and bill create methods.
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
    public interface IPurchaseService
    {
        // Vendor Management
        Task<List<VendorDto>> GetVendorsAsync(string? searchTerm = null, CancellationToken cancellationToken = default);
        Task<VendorDto> GetVendorByPublicIdAsync(Guid publicId, CancellationToken cancellationToken = default);
        Task<VendorDto> CreateVendorAsync(CreateVendorDto dto, CancellationToken cancellationToken = default);

        // Purchase Bills Management
        Task<List<PurchaseBillDto>> GetBillsAsync(int? vendorId = null, BillStatus? status = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// Single-bill lookup takes the public Guid, whereas GetBillsAsync above filters by the
        /// integer vendor id.
        /// </summary>
        Task<PurchaseBillDto> GetBillByPublicIdAsync(Guid publicId, CancellationToken cancellationToken = default);
        
        // Draft maintenance & Posting
        Task<PurchaseBillDto> CreateBillAsync(CreatePurchaseBillDto dto, CancellationToken cancellationToken = default);
        /// <summary>
        /// Posting and cancelling return only a bool, so a caller that needs the bill's new state
        /// fetches it again by public Guid.
        /// </summary>
        Task<bool> PostBillAsync(Guid publicId, CancellationToken cancellationToken = default);
        Task<bool> CancelBillAsync(Guid publicId, string reason, CancellationToken cancellationToken = default);

        // Manual Vendor Payment cash outflows
        Task<VendorPayment> CreatePaymentAsync(CreateVendorPaymentDto dto, CancellationToken cancellationToken = default);
    }
}
