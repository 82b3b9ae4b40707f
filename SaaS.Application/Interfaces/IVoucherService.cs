/*
 * Covers the voucher lifecycle: drafts are created and edited, then submitted, approved or
 * rejected, posted, cancelled or reversed, each command addressing the voucher by public Guid.
 * Single lookups return nullable DTOs, and the list query takes optional branch, type, status and
 * date-range filters.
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
    public interface IVoucherService
    {
        // Queries
        Task<VoucherDto?> GetVoucherByIdAsync(int id, CancellationToken cancellationToken = default);
        /// <summary>
        /// Looks a voucher up by public Guid; the nullable return lets a caller receive null
        /// instead of a DTO.
        /// </summary>
        Task<VoucherDto?> GetVoucherByPublicIdAsync(Guid publicId, CancellationToken cancellationToken = default);
        /// <summary>
        /// Every filter is nullable and defaults to null.
        /// </summary>
        Task<List<VoucherDto>> GetVouchersAsync(int? branchId = null, VoucherType? type = null, VoucherStatus? status = null, DateTime? fromDate = null, DateTime? toDate = null, CancellationToken cancellationToken = default);

        // Commands
        Task<VoucherDto> CreateDraftVoucherAsync(CreateVoucherDto dto, CancellationToken cancellationToken = default);
        /// <summary>
        /// Takes the same CreateVoucherDto shape as creation, plus the public Guid of the voucher
        /// to change.
        /// </summary>
        Task<VoucherDto> UpdateDraftVoucherAsync(Guid publicId, CreateVoucherDto dto, CancellationToken cancellationToken = default);
        Task<bool> SubmitVoucherAsync(Guid publicId, CancellationToken cancellationToken = default);
        Task<bool> ApproveVoucherAsync(Guid publicId, CancellationToken cancellationToken = default);
        /// <summary>
        /// Rejection and cancellation both require a reason string.
        /// </summary>
        Task<bool> RejectVoucherAsync(Guid publicId, string reason, CancellationToken cancellationToken = default);
        Task<bool> PostVoucherAsync(Guid publicId, CancellationToken cancellationToken = default);
        Task<bool> CancelVoucherAsync(Guid publicId, string reason, CancellationToken cancellationToken = default);
        /// <summary>
        /// Unlike the other state changes, reversal returns a VoucherDto rather than a bool.
        /// </summary>
        Task<VoucherDto> ReverseVoucherAsync(Guid publicId, string reason, CancellationToken cancellationToken = default);
    }
}
