/*
 * Runs the life of an accounting voucher: querying, creating and editing drafts, the approval
 * steps, posting to the general ledger, cancelling and reversing. Each workflow method loads the
 * voucher through the shared database context, checks its status, changes it, saves, and then
 * writes an audit record. Creation fills in a missing fiscal year or monthly period, takes a
 * voucher number from the sequence service, and stores per-line base-currency amounts. Posting
 * turns each line into a general ledger entry and moves account balances. Reversal builds a mirror
 * voucher through the create and post methods.
 */
using Microsoft.EntityFrameworkCore;
using SaaS.Application.DTOs;
using SaaS.Application.Interfaces;
using SaaS.Domain.Entities;
using SaaS.Domain.Enums;

namespace SaaS.Modules.Accounting.Services
{
    /// <summary>
    /// Lifecycle used by the methods below: Draft or Rejected vouchers can be edited and submitted,
    /// and approval, posting, cancellation and reversal each set their own status. Missing vouchers
    /// or wrong statuses give false from the simple transitions, while the create, update, post and
    /// reverse paths throw instead.
    /// </summary>
    public class VoucherService : IVoucherService
    {
        /// <summary>
        /// Every read and write goes through this context. Each workflow method makes its changes
        /// on tracked entities and then calls SaveChangesAsync.
        /// </summary>
        private readonly IApplicationDbContext _context;
        /// <summary>
        /// Supplies TenantId, BaseCurrencyCode, CurrentBranchId, UserName and the branch access
        /// check used when vouchers are created and moved through the workflow.
        /// </summary>
        private readonly ITenantContext _tenantContext;
        /// <summary>
        /// Hands out the next voucher number for a series code, branch and year during draft
        /// creation.
        /// </summary>
        private readonly ISequenceService _sequenceService;
        /// <summary>
        /// Receives one audit record after each successful save in the workflow methods.
        /// </summary>
        private readonly IAuditService _auditService;

        public VoucherService(
            IApplicationDbContext context,
            ITenantContext tenantContext,
            ISequenceService sequenceService,
            IAuditService auditService)
        {
            _context = context;
            _tenantContext = tenantContext;
            _sequenceService = sequenceService;
            _auditService = auditService;
        }

        // ==========================================================
        // Querying & Filtering
        // ==========================================================

        public async Task<VoucherDto?> GetVoucherByIdAsync(int id, CancellationToken cancellationToken = default)
        {
            // The includes load the branch, period and account data that MapToDto reads for names
            // and codes. The query is tracked, unlike GetVouchersAsync. A missing id returns null.
            var voucher = await _context.Vouchers
                .Include(v => v.Branch)
                .Include(v => v.FiscalPeriod)
                .Include(v => v.Lines)
                    .ThenInclude(l => l.Account)
                .FirstOrDefaultAsync(v => v.Id == id, cancellationToken);

            return voucher == null ? null : MapToDto(voucher);
        }

        /// <summary>
        /// Same as GetVoucherByIdAsync, but looks the voucher up by its public Guid instead of its
        /// database Id.
        /// </summary>
        public async Task<VoucherDto?> GetVoucherByPublicIdAsync(Guid publicId, CancellationToken cancellationToken = default)
        {
            var voucher = await _context.Vouchers
                .Include(v => v.Branch)
                .Include(v => v.FiscalPeriod)
                .Include(v => v.Lines)
                    .ThenInclude(l => l.Account)
                .FirstOrDefaultAsync(v => v.PublicId == publicId, cancellationToken);

            return voucher == null ? null : MapToDto(voucher);
        }

        public async Task<List<VoucherDto>> GetVouchersAsync(
            int? branchId = null,
            VoucherType? type = null,
            VoucherStatus? status = null,
            DateTime? fromDate = null,
            DateTime? toDate = null,
            CancellationToken cancellationToken = default)
        {
            // Read-only listing, so AsNoTracking keeps the loaded vouchers out of the context's
            // change tracking.
            var query = _context.Vouchers
                .Include(v => v.Branch)
                .Include(v => v.FiscalPeriod)
                .Include(v => v.Lines)
                    .ThenInclude(l => l.Account)
                .AsNoTracking();

            // Each filter is applied only when a value is given, and the filters combine as AND.
            // With no arguments, every voucher the context returns is listed.
            if (branchId.HasValue)
            {
                query = query.Where(v => v.BranchId == branchId.Value);
            }

            if (type.HasValue)
            {
                query = query.Where(v => v.VoucherType == type.Value);
            }

            if (status.HasValue)
            {
                query = query.Where(v => v.Status == status.Value);
            }

            if (fromDate.HasValue)
            {
                // Both date bounds are inclusive and are compared as full DateTime values.
                query = query.Where(v => v.VoucherDate >= fromDate.Value);
            }

            if (toDate.HasValue)
            {
                query = query.Where(v => v.VoucherDate <= toDate.Value);
            }

            // Newest voucher date first. For vouchers on the same date, the higher Id comes first,
            // so the order is stable.
            var vouchers = await query
                .OrderByDescending(v => v.VoucherDate)
                .ThenByDescending(v => v.Id)
                .ToListAsync(cancellationToken);

            // Mapping runs in memory after the list is loaded, using the included navigations.
            return vouchers.Select(MapToDto).ToList();
        }

        // ==========================================================
        // Voucher Workflow
        // ==========================================================

        public async Task<VoucherDto> CreateDraftVoucherAsync(CreateVoucherDto dto, CancellationToken cancellationToken = default)
        {
            // The empty check runs before anything else, so an invalid request creates no fiscal
            // year or period and consumes no voucher number.
            if (dto.Lines == null || dto.Lines.Count == 0)
            {
                throw new InvalidOperationException("A voucher must contain at least one line.");
            }

            // Verify branch access
            int targetBranchId = dto.BranchId > 0 ? dto.BranchId : (_tenantContext.CurrentBranchId ?? 1);
            // The branch falls back in order: a positive dto.BranchId, then the current branch,
            // then 1. For example, BranchId 0 with no current branch targets branch 1, and that
            // branch must still pass CanAccessBranch.
            if (!_tenantContext.CanAccessBranch(targetBranchId))
            {
                throw new UnauthorizedAccessException("Unauthorized branch selection.");
            }

            // Verify fiscal period for the voucher date
            var fiscalPeriod = await _context.FiscalPeriods
                .Include(p => p.FiscalYear)
                .FirstOrDefaultAsync(p => p.StartDate <= dto.VoucherDate && p.EndDate >= dto.VoucherDate, cancellationToken);

            // When no period covers the voucher date, one is created for that date's month. First
            // the covering fiscal year is looked up, and it is created as well if it is missing.
            if (fiscalPeriod == null)
            {
                // Create the fiscal year and period if missing
                var fy = await _context.FiscalYears
                    .FirstOrDefaultAsync(f => f.StartDate <= dto.VoucherDate && f.EndDate >= dto.VoucherDate, cancellationToken);

                // A covering fiscal year is reused when it exists, and then only the monthly
                // period is added under it.
                if (fy == null)
                {
                    // Create a calendar fiscal year
                    var startDate = new DateTime(dto.VoucherDate.Year, 1, 1);
                    // The new year runs from 1 January to 31 December of the voucher date's year,
                    // with the code FY followed by that year.
                    var endDate = new DateTime(dto.VoucherDate.Year, 12, 31);

                    fy = new FiscalYear
                    {
                        TenantId = _tenantContext.TenantId,
                        Code = $"FY{dto.VoucherDate.Year}",
                        Name = $"Fiscal Year {dto.VoucherDate.Year}",
                        StartDate = startDate,
                        EndDate = endDate,
                        IsClosed = false,
                        IsLocked = false
                    };
                    // The year is saved at once so fy.Id is assigned before the new period refers
                    // to it through FiscalYearId.
                    _context.FiscalYears.Add(fy);
                    await _context.SaveChangesAsync(cancellationToken);
                }

                // Create matching monthly period
                var monthStart = new DateTime(dto.VoucherDate.Year, dto.VoucherDate.Month, 1);
                // Stepping forward one month and back one day gives the month's last day. A
                // voucher dated the 15th of a 30-day month gets a period from the 1st to the 30th.
                var monthEnd = monthStart.AddMonths(1).AddDays(-1);

                // PeriodNumber is the calendar month, 1 to 12, and the name is the abbreviated
                // month name followed by the year.
                fiscalPeriod = new FiscalPeriod
                {
                    TenantId = _tenantContext.TenantId,
                    FiscalYearId = fy.Id,
                    PeriodNumber = dto.VoucherDate.Month,
                    Name = $"{dto.VoucherDate:MMM} {dto.VoucherDate.Year}",
                    StartDate = monthStart,
                    EndDate = monthEnd,
                    Status = PeriodStatus.Open
                };
                _context.FiscalPeriods.Add(fiscalPeriod);
                // Saved so fiscalPeriod.Id exists before the voucher entity below references it.
                await _context.SaveChangesAsync(cancellationToken);
            }

            // Only the Locked and Closed statuses are refused here. PostVoucherAsync later
            // requires the period to be exactly Open.
            if (fiscalPeriod.Status == PeriodStatus.Locked || fiscalPeriod.Status == PeriodStatus.Closed)
            {
                throw new InvalidOperationException($"Cannot create voucher in locked or closed fiscal period '{fiscalPeriod.Name}'.");
            }

            // Generate voucher number via sequence service
            string seriesCode = dto.VoucherType switch
            {
                VoucherType.Journal => "JV",
                VoucherType.CashPayment => "CPV",
                VoucherType.CashReceipt => "CRV",
                VoucherType.BankPayment => "BPV",
                VoucherType.BankReceipt => "BRV",
                VoucherType.Contra => "CV",
                VoucherType.Purchase => "PV",
                VoucherType.Sales => "SV",
                VoucherType.DebitNote => "DNV",
                VoucherType.CreditNote => "CNV",
                VoucherType.Opening => "OBV",
                VoucherType.Adjustment => "ADJ",
                VoucherType.Reversal => "REV",
                VoucherType.Closing => "CLV",
                _ => "VCH"
            };

            // The switch above turns the voucher type into a series prefix, with VCH for any type
            // not listed. The number is requested per series, branch and voucher-date year, before
            // the voucher is saved.
            string voucherNumber = await _sequenceService.GetNextNumberAsync(seriesCode, targetBranchId, dto.VoucherDate.Year, cancellationToken);

            // Create Voucher Entity
            var voucher = new Voucher
            {
                TenantId = _tenantContext.TenantId,
                BranchId = targetBranchId,
                FiscalYearId = fiscalPeriod.FiscalYearId,
                FiscalPeriodId = fiscalPeriod.Id,
                VoucherNumber = voucherNumber,
                VoucherType = dto.VoucherType,
                VoucherDate = dto.VoucherDate,
                CurrencyCode = string.IsNullOrWhiteSpace(dto.CurrencyCode) ? _tenantContext.BaseCurrencyCode : dto.CurrencyCode,
                ExchangeRate = dto.ExchangeRate > 0 ? dto.ExchangeRate : 1.0m,
                ReferenceNo = dto.ReferenceNo,
                ChequeNumber = dto.ChequeNumber,
                ChequeDate = dto.ChequeDate,
                Payee = dto.Payee,
                Narration = dto.Narration,
                Status = VoucherStatus.Draft,
                TotalDebit = dto.Lines.Sum(l => l.DebitAmount),
                TotalCredit = dto.Lines.Sum(l => l.CreditAmount),
                BaseTotalDebit = dto.Lines.Sum(l => l.DebitAmount * (l.ExchangeRate > 0 ? l.ExchangeRate : (dto.ExchangeRate > 0 ? dto.ExchangeRate : 1.0m))),
                BaseTotalCredit = dto.Lines.Sum(l => l.CreditAmount * (l.ExchangeRate > 0 ? l.ExchangeRate : (dto.ExchangeRate > 0 ? dto.ExchangeRate : 1.0m)))
            };

            // Add Lines
            int lineNumber = 1;
            // The voucher totals above are summed straight from the DTO lines, and no
            // debit-equals-credit check happens at creation. Each base amount is the amount times
            // its rate: a line rate of 2 turns a debit of 100 into 200, while a line with rate 0
            // on a voucher at 1.5 gives 150.
            foreach (var lineDto in dto.Lines)
            {
                // A line with no positive rate takes the voucher's rate, as the voucher's base
                // totals above do, so the two always agree.
                decimal effectiveLineRate = lineDto.ExchangeRate > 0 ? lineDto.ExchangeRate : voucher.ExchangeRate;

                // LineNumber counts from 1 in DTO order, and MapToDto sorts lines by it.
                voucher.Lines.Add(new VoucherLine
                {
                    TenantId = _tenantContext.TenantId,
                    BranchId = targetBranchId,
                    AccountId = lineDto.AccountId,
                    LineNumber = lineNumber++,
                    DebitAmount = lineDto.DebitAmount,
                    CreditAmount = lineDto.CreditAmount,
                    BaseDebitAmount = lineDto.DebitAmount * effectiveLineRate,
                    BaseCreditAmount = lineDto.CreditAmount * effectiveLineRate,
                    CurrencyCode = string.IsNullOrWhiteSpace(lineDto.CurrencyCode) ? voucher.CurrencyCode : lineDto.CurrencyCode,
                    ExchangeRate = effectiveLineRate,
                    Narration = lineDto.Narration,
                    CustomerId = lineDto.CustomerId,
                    VendorId = lineDto.VendorId,
                    CostCenterId = lineDto.CostCenterId
                });
            }

            // The voucher and its lines are inserted together in one SaveChangesAsync, after which
            // voucher.Id is set and can be used for the reload below.
            _context.Vouchers.Add(voucher);
            await _context.SaveChangesAsync(cancellationToken);

            // Audit
            await _auditService.LogAuditAsync(AuditAction.Create, "Voucher", voucher.PublicId, voucher.VoucherNumber,
                null, new { voucher.VoucherNumber, voucher.TotalDebit, voucher.TotalCredit }, "Created draft voucher", cancellationToken);

            // Reloads through GetVoucherByIdAsync so the returned DTO carries branch, period and
            // account names, which the new entity does not have loaded.
            return await GetVoucherByIdAsync(voucher.Id, cancellationToken);
        }

        public async Task<VoucherDto> UpdateDraftVoucherAsync(Guid publicId, CreateVoucherDto dto, CancellationToken cancellationToken = default)
        {
            // Lines are included because the update replaces all of them.
            var voucher = await _context.Vouchers
                .Include(v => v.Lines)
                .FirstOrDefaultAsync(v => v.PublicId == publicId, cancellationToken);

            if (voucher == null)
            {
                throw new KeyNotFoundException("Voucher not found.");
            }

            // Only Draft and Rejected vouchers can be edited. The voucher number is kept, while the
            // fiscal period follows the new date and must be open.
            if (voucher.Status != VoucherStatus.Draft && voucher.Status != VoucherStatus.Rejected)
            {
                throw new InvalidOperationException($"Cannot modify voucher in '{voucher.Status}' status.");
            }

            // Unlike creation, an update does not create a missing period. A date with no covering
            // period throws.
            var fiscalPeriod = await _context.FiscalPeriods
                .FirstOrDefaultAsync(p => p.StartDate <= dto.VoucherDate && p.EndDate >= dto.VoucherDate, cancellationToken);
            if (fiscalPeriod == null || fiscalPeriod.Status == PeriodStatus.Locked || fiscalPeriod.Status == PeriodStatus.Closed)
            {
                throw new InvalidOperationException($"Cannot move voucher to {dto.VoucherDate:d}: no open fiscal period covers that date.");
            }

            // Update Header
            voucher.VoucherDate = dto.VoucherDate;
            // The voucher moves to the period and year of the new date, but its number, taken from
            // the original date's year, is left unchanged.
            voucher.FiscalYearId = fiscalPeriod.FiscalYearId;
            voucher.FiscalPeriodId = fiscalPeriod.Id;
            // As at creation, a blank currency or a zero rate is replaced with a default.
            voucher.CurrencyCode = string.IsNullOrWhiteSpace(dto.CurrencyCode) ? _tenantContext.BaseCurrencyCode : dto.CurrencyCode;
            // dto.VoucherType and dto.BranchId are never read here, so the voucher's type and
            // branch stay as they were.
            voucher.ExchangeRate = dto.ExchangeRate > 0 ? dto.ExchangeRate : 1.0m;
            voucher.ReferenceNo = dto.ReferenceNo;
            voucher.ChequeNumber = dto.ChequeNumber;
            voucher.ChequeDate = dto.ChequeDate;
            voucher.Payee = dto.Payee;
            voucher.Narration = dto.Narration;

            // Replace Lines
            _context.VoucherLines.RemoveRange(voucher.Lines);
            // RemoveRange marks the old rows for deletion. Clear then empties the collection, so
            // the totals below add up only the new lines.
            voucher.Lines.Clear();

            int lineNumber = 1;
            // An empty Lines list leaves the voucher with no lines and zero totals.
            // PostVoucherAsync then refuses such a voucher because its totals are not positive.
            foreach (var lineDto in dto.Lines)
            {
                decimal effectiveLineRate = lineDto.ExchangeRate > 0 ? lineDto.ExchangeRate : voucher.ExchangeRate;

                voucher.Lines.Add(new VoucherLine
                {
                    TenantId = voucher.TenantId,
                    BranchId = voucher.BranchId,
                    AccountId = lineDto.AccountId,
                    LineNumber = lineNumber++,
                    DebitAmount = lineDto.DebitAmount,
                    CreditAmount = lineDto.CreditAmount,
                    BaseDebitAmount = lineDto.DebitAmount * effectiveLineRate,
                    BaseCreditAmount = lineDto.CreditAmount * effectiveLineRate,
                    CurrencyCode = string.IsNullOrWhiteSpace(lineDto.CurrencyCode) ? voucher.CurrencyCode : lineDto.CurrencyCode,
                    ExchangeRate = effectiveLineRate,
                    Narration = lineDto.Narration,
                    CustomerId = lineDto.CustomerId,
                    VendorId = lineDto.VendorId,
                    CostCenterId = lineDto.CostCenterId
                });
            }

            // Recalculate balances
            voucher.TotalDebit = voucher.Lines.Sum(l => l.DebitAmount);
            voucher.TotalCredit = voucher.Lines.Sum(l => l.CreditAmount);
            // Base totals add up the per-line base amounts, which gives the same result as the
            // formula used at creation.
            voucher.BaseTotalDebit = voucher.Lines.Sum(l => l.BaseDebitAmount);
            voucher.BaseTotalCredit = voucher.Lines.Sum(l => l.BaseCreditAmount);

            // The line deletions, new lines and header changes are saved in one call.
            await _context.SaveChangesAsync(cancellationToken);

            await _auditService.LogAuditAsync(AuditAction.Edit, "Voucher", voucher.PublicId, voucher.VoucherNumber,
                null, new { voucher.TotalDebit, voucher.TotalCredit }, "Updated draft voucher", cancellationToken);

            return await GetVoucherByIdAsync(voucher.Id, cancellationToken);
        }

        /// <summary>
        /// Only Draft or Rejected vouchers move to Submitted. A missing voucher or any other status
        /// returns false, changes nothing and writes no audit record.
        /// </summary>
        public async Task<bool> SubmitVoucherAsync(Guid publicId, CancellationToken cancellationToken = default)
        {
            var voucher = await _context.Vouchers.FirstOrDefaultAsync(v => v.PublicId == publicId, cancellationToken);
            if (voucher == null || (voucher.Status != VoucherStatus.Draft && voucher.Status != VoucherStatus.Rejected))
            {
                return false;
            }

            voucher.Status = VoucherStatus.Submitted;
            voucher.SubmittedBy = _tenantContext.UserName;
            voucher.SubmittedAtUtc = DateTime.UtcNow;

            await _context.SaveChangesAsync(cancellationToken);

            await _auditService.LogAuditAsync(AuditAction.Edit, "Voucher", voucher.PublicId, voucher.VoucherNumber,
                null, null, "Submitted voucher for approval", cancellationToken);

            return true;
        }

        public async Task<bool> ApproveVoucherAsync(Guid publicId, CancellationToken cancellationToken = default)
        {
            // Approval accepts Submitted and also Draft, so a draft can be approved without being
            // submitted first. Other statuses return false.
            var voucher = await _context.Vouchers.FirstOrDefaultAsync(v => v.PublicId == publicId, cancellationToken);
            if (voucher == null || (voucher.Status != VoucherStatus.Submitted && voucher.Status != VoucherStatus.Draft))
            {
                return false;
            }

            voucher.Status = VoucherStatus.Approved;
            voucher.ApprovedBy = _tenantContext.UserName;
            voucher.ApprovedAtUtc = DateTime.UtcNow;

            await _context.SaveChangesAsync(cancellationToken);

            await _auditService.LogAuditAsync(AuditAction.Approve, "Voucher", voucher.PublicId, voucher.VoucherNumber,
                null, null, "Approved voucher", cancellationToken);

            return true;
        }

        public async Task<bool> RejectVoucherAsync(Guid publicId, string reason, CancellationToken cancellationToken = default)
        {
            var voucher = await _context.Vouchers.FirstOrDefaultAsync(v => v.PublicId == publicId, cancellationToken);
            // A voucher can be rejected from any status except Posted, Cancelled and Reversed,
            // including Approved.
            if (voucher == null || voucher.Status == VoucherStatus.Posted || voucher.Status == VoucherStatus.Cancelled || voucher.Status == VoucherStatus.Reversed)
            {
                return false;
            }

            // The reject reason is stored in CancellationReason. The Rejected status lets
            // UpdateDraftVoucherAsync and SubmitVoucherAsync accept the voucher again.
            voucher.Status = VoucherStatus.Rejected;
            voucher.CancellationReason = reason;

            await _context.SaveChangesAsync(cancellationToken);

            await _auditService.LogAuditAsync(AuditAction.Reject, "Voucher", voucher.PublicId, voucher.VoucherNumber,
                null, null, $"Rejected voucher: {reason}", cancellationToken);

            return true;
        }

        public async Task<bool> PostVoucherAsync(Guid publicId, CancellationToken cancellationToken = default)
        {
            // Lines and their accounts are loaded for the account checks and for the balance
            // updates made during posting.
            var voucher = await _context.Vouchers
                .Include(v => v.Lines)
                    .ThenInclude(l => l.Account)
                .FirstOrDefaultAsync(v => v.PublicId == publicId, cancellationToken);

            if (voucher == null)
            {
                throw new KeyNotFoundException("Voucher not found.");
            }

            // Posting is idempotent. A second call returns true without adding ledger entries or
            // changing balances again.
            if (voucher.Status == VoucherStatus.Posted)
            {
                return true; // Already posted
            }

            if (voucher.Status == VoucherStatus.Cancelled || voucher.Status == VoucherStatus.Reversed)
            {
                throw new InvalidOperationException($"Cannot post voucher with status '{voucher.Status}'.");
            }

            // 1. Verify balance
            if (voucher.TotalDebit <= 0 || voucher.TotalCredit <= 0 || Math.Abs(voucher.TotalDebit - voucher.TotalCredit) > 0.0001m)
            {
                // Both totals must be positive and differ by at most 0.0001. For example, 100.00
                // against 100.00 passes, while 100.00 against 99.99 throws and shows both totals
                // to two decimals.
                throw new InvalidOperationException($"Voucher is not balanced! Total Debit: {voucher.TotalDebit:N2}, Total Credit: {voucher.TotalCredit:N2}.");
            }

            // Base totals are checked separately because lines can carry different rates. A debit
            // of 100 at 1.5 gives 150 and a credit of 100 at 1.4 gives 140, so the voucher
            // balances in its own currency but is refused here.
            if (Math.Abs(voucher.BaseTotalDebit - voucher.BaseTotalCredit) > 0.0001m)
            {
                throw new InvalidOperationException($"Base currency is not balanced! Base Debit: {voucher.BaseTotalDebit:N2}, Base Credit: {voucher.BaseTotalCredit:N2}.");
            }

            // 2. Verify fiscal period open
            var period = await _context.FiscalPeriods.FirstOrDefaultAsync(p => p.Id == voucher.FiscalPeriodId, cancellationToken);
            // The period stored on the voucher must be exactly Open, which is stricter than the
            // check made at creation.
            if (period == null || period.Status != PeriodStatus.Open)
            {
                throw new InvalidOperationException("Cannot post voucher into a locked or closed fiscal period.");
            }

            // 3. Check accounts are active & allowed direct posting
            foreach (var line in voucher.Lines)
            {
                // Every line is checked before anything changes, so one failing account leaves the
                // voucher and all balances untouched. A missing account prints blank code and name
                // in the message.
                if (line.Account == null || !line.Account.IsActive || !line.Account.AllowDirectPosting)
                {
                    throw new InvalidOperationException($"Posting is not allowed to account {line.Account?.Code} - {line.Account?.Name}. Only active posting accounts may receive entries.");
                }
            }

            // 4. Transactional posting
            Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction? transaction = null;
            // The outer try makes sure that any failure after this point rolls back an open
            // transaction and is rethrown to the caller.
            try
            {
                try
                {
                    // Work continues without a transaction when one cannot be started. In that
                    // case only the single SaveChangesAsync below groups the writes.
                    transaction = await _context.BeginTransactionAsync(cancellationToken);
                }
                catch
                {
                    // InMemoryDatabase doesn't support transactions; ignore database transaction failures
                    transaction = null;
                }

                // Mark as Posted
                voucher.Status = VoucherStatus.Posted;
                // PostingDate uses local time, while the PostedAtUtc stamp uses UTC.
                voucher.PostingDate = DateTime.Now;
                voucher.PostedBy = _tenantContext.UserName;
                voucher.PostedAtUtc = DateTime.UtcNow;

                // Materialize GL entries
                foreach (var line in voucher.Lines)
                {
                    // Each voucher line gets one ledger entry, linked by the line's saved Id. A
                    // blank line narration falls back to the voucher's narration. RunningBalance
                    // holds only this line's own debit minus credit.
                    var glEntry = new GeneralLedgerEntry
                    {
                        TenantId = voucher.TenantId,
                        BranchId = voucher.BranchId,
                        FiscalYearId = voucher.FiscalYearId,
                        FiscalPeriodId = voucher.FiscalPeriodId,
                        VoucherId = voucher.Id,
                        VoucherLineId = line.Id,
                        AccountId = line.AccountId,
                        EntryDate = voucher.VoucherDate,
                        PostingDate = voucher.PostingDate.Value,
                        VoucherType = voucher.VoucherType,
                        VoucherNumber = voucher.VoucherNumber,
                        ReferenceNo = voucher.ReferenceNo,
                        Narration = !string.IsNullOrWhiteSpace(line.Narration) ? line.Narration : voucher.Narration,
                        DebitAmount = line.DebitAmount,
                        CreditAmount = line.CreditAmount,
                        BaseDebitAmount = line.BaseDebitAmount,
                        BaseCreditAmount = line.BaseCreditAmount,
                        RunningBalance = line.DebitAmount - line.CreditAmount
                    };
                    _context.GeneralLedgerEntries.Add(glEntry);

                    // Update account balances
                    if (line.Account != null)
                    {
                        // Asset and Expense accounts grow with base debits, and every other type
                        // grows with base credits. A base debit of 150 adds 150 to an Asset
                        // account, and a base credit of 150 adds 150 to a Liability account.
                        if (line.Account.AccountType == AccountType.Asset || line.Account.AccountType == AccountType.Expense)
                        {
                            line.Account.CurrentBalance += (line.BaseDebitAmount - line.BaseCreditAmount);
                        }
                        else // Liability, Equity, Revenue
                        {
                            line.Account.CurrentBalance += (line.BaseCreditAmount - line.BaseDebitAmount);
                        }
                    }
                }

                // The status change, the ledger entries and the balance changes are all written in
                // this one save.
                await _context.SaveChangesAsync(cancellationToken);

                if (transaction != null)
                {
                    // The commit comes after the save and before the audit, so a failed audit call
                    // still reaches the catch block below, but the posting is already committed.
                    await transaction.CommitAsync(cancellationToken);
                }

                // Log posting audit
                await _auditService.LogAuditAsync(AuditAction.Post, "Voucher", voucher.PublicId, voucher.VoucherNumber,
                    null, new { voucher.TotalDebit, voucher.TotalCredit }, "Posted voucher to general ledger", cancellationToken);

                return true;
            }
            catch
            {
                // Errors raised by the rollback itself are swallowed, so the throw below rethrows
                // the original exception.
                if (transaction != null)
                {
                    try
                    {
                        await transaction.RollbackAsync(cancellationToken);
                    }
                    catch
                    {
                    }
                }
                throw;
            }
            finally
            {
                // Disposes the transaction on both the success path and the failure path.
                transaction?.Dispose();
            }
        }

        public async Task<bool> CancelVoucherAsync(Guid publicId, string reason, CancellationToken cancellationToken = default)
        {
            var voucher = await _context.Vouchers.FirstOrDefaultAsync(v => v.PublicId == publicId, cancellationToken);
            // A missing voucher returns false. A Posted voucher throws. Any other status is moved
            // to Cancelled.
            if (voucher == null)
            {
                return false;
            }

            if (voucher.Status == VoucherStatus.Posted)
            {
                throw new InvalidOperationException("Posted vouchers cannot be cancelled. Use Reverse Voucher to post a counter-balancing entry.");
            }

            // Cancellation records who cancelled the voucher, when it happened and why.
            voucher.Status = VoucherStatus.Cancelled;
            voucher.CancelledBy = _tenantContext.UserName;
            voucher.CancelledAtUtc = DateTime.UtcNow;
            voucher.CancellationReason = reason;

            await _context.SaveChangesAsync(cancellationToken);

            await _auditService.LogAuditAsync(AuditAction.Cancel, "Voucher", voucher.PublicId, voucher.VoucherNumber,
                null, null, $"Cancelled voucher: {reason}", cancellationToken);

            return true;
        }

        public async Task<VoucherDto> ReverseVoucherAsync(Guid publicId, string reason, CancellationToken cancellationToken = default)
        {
            // Lines are included so they can be mirrored into the reversal. Accounts are not
            // needed because PostVoucherAsync loads them again.
            var voucher = await _context.Vouchers
                .Include(v => v.Lines)
                .FirstOrDefaultAsync(v => v.PublicId == publicId, cancellationToken);

            // A missing voucher and a voucher in the wrong status give the same exception here.
            if (voucher == null || voucher.Status != VoucherStatus.Posted)
            {
                throw new InvalidOperationException("Only posted vouchers can be reversed.");
            }

            // Create counter-balancing entry (Swap Debit and Credit)
            var reversalCreateDto = new CreateVoucherDto
            {
                BranchId = voucher.BranchId ?? _tenantContext.CurrentBranchId ?? 1,
                VoucherType = VoucherType.Reversal,
                VoucherDate = DateTime.Now.Date,
                CurrencyCode = voucher.CurrencyCode,
                ExchangeRate = voucher.ExchangeRate,
                ReferenceNo = $"REV-{voucher.VoucherNumber}",
                Narration = $"Reversal of {voucher.VoucherNumber}: {reason}",
                Lines = voucher.Lines.Select(l => new CreateVoucherLineDto
                {
                    AccountId = l.AccountId,
                    DebitAmount = l.CreditAmount, // SWAP
                    CreditAmount = l.DebitAmount, // SWAP
                    CurrencyCode = l.CurrencyCode,
                    ExchangeRate = l.ExchangeRate,
                    Narration = $"Reversal of line: {l.Narration}",
                    CustomerId = l.CustomerId,
                    VendorId = l.VendorId,
                    CostCenterId = l.CostCenterId
                }).ToList()
            };

            // The reversal is dated today, so CreateDraftVoucherAsync may create today's fiscal
            // year or period. Each line swaps its sides and keeps its rate, so a debit of 100 at
            // 1.5 becomes a credit of 100 with a base of 150. Posting the reversal then moves each
            // account balance back by the same base amount.
            var reversalVoucherDto = await CreateDraftVoucherAsync(reversalCreateDto, cancellationToken);

            // Post reversal voucher
            await PostVoucherAsync(reversalVoucherDto.PublicId, cancellationToken);

            // Mark original voucher as Reversed
            voucher.Status = VoucherStatus.Reversed;
            // The original voucher points to its reversal through ReversalOfVoucherId.
            voucher.ReversalOfVoucherId = reversalVoucherDto.Id;

            // This save runs on its own, after the reversal voucher has already been posted and
            // saved.
            await _context.SaveChangesAsync(cancellationToken);

            await _auditService.LogAuditAsync(AuditAction.Reverse, "Voucher", voucher.PublicId, voucher.VoucherNumber,
                null, new { ReversalVoucher = reversalVoucherDto.VoucherNumber }, $"Reversed voucher: {reason}", cancellationToken);

            // The DTO was built before posting, so its Status is still Draft and its PostingDate
            // is empty.
            return reversalVoucherDto;
        }

        // ==========================================================
        // Mapping Helpers
        // ==========================================================

        private static VoucherDto MapToDto(Voucher v)
        {
            // Missing navigations get defaults: a null BranchId becomes 0, a missing branch
            // becomes "Main Branch", a missing period becomes "Open Period", and missing accounts
            // get empty codes and names. Lines are ordered by LineNumber.
            return new VoucherDto
            {
                Id = v.Id,
                PublicId = v.PublicId,
                BranchId = v.BranchId ?? 0,
                BranchName = v.Branch?.Name ?? "Main Branch",
                FiscalYearId = v.FiscalYearId,
                FiscalPeriodId = v.FiscalPeriodId,
                FiscalPeriodName = v.FiscalPeriod?.Name ?? "Open Period",
                VoucherNumber = v.VoucherNumber,
                VoucherType = v.VoucherType,
                VoucherDate = v.VoucherDate,
                PostingDate = v.PostingDate,
                CurrencyCode = v.CurrencyCode,
                ExchangeRate = v.ExchangeRate,
                ReferenceNo = v.ReferenceNo,
                ChequeNumber = v.ChequeNumber,
                ChequeDate = v.ChequeDate,
                Payee = v.Payee,
                Narration = v.Narration,
                Status = v.Status,
                TotalDebit = v.TotalDebit,
                TotalCredit = v.TotalCredit,
                BaseTotalDebit = v.BaseTotalDebit,
                BaseTotalCredit = v.BaseTotalCredit,
                CreatedBy = v.CreatedBy,
                CreatedAtUtc = v.CreatedAtUtc,
                ApprovedBy = v.ApprovedBy,
                ApprovedAtUtc = v.ApprovedAtUtc,
                PostedBy = v.PostedBy,
                PostedAtUtc = v.PostedAtUtc,
                Lines = v.Lines.OrderBy(l => l.LineNumber).Select(l => new VoucherLineDto
                {
                    Id = l.Id,
                    AccountId = l.AccountId,
                    AccountCode = l.Account?.Code ?? "",
                    AccountName = l.Account?.Name ?? "",
                    LineNumber = l.LineNumber,
                    DebitAmount = l.DebitAmount,
                    CreditAmount = l.CreditAmount,
                    BaseDebitAmount = l.BaseDebitAmount,
                    BaseCreditAmount = l.BaseCreditAmount,
                    CurrencyCode = l.CurrencyCode,
                    ExchangeRate = l.ExchangeRate,
                    Narration = l.Narration,
                    CustomerId = l.CustomerId,
                    VendorId = l.VendorId,
                    CostCenterId = l.CostCenterId
                }).ToList()
            };
        }
    }
}
