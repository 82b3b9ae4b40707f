/*
 * Manages bank and cash accounts, fund transfers and statement reconciliations on top of the
 * general ledger. Creating an account first inserts a detail GL asset account under the account
 * coded 1110, then the bank/cash record that points at it. A transfer builds a balanced two-line
 * voucher, has the voucher service create and then post it, adjusts both cached balances and
 * records an outgoing and an incoming bank transaction. Reconciliation stores a header plus one
 * cleared line per ledger entry found, and each write path ends with an audit entry.
 */
using Microsoft.EntityFrameworkCore;
using SaaS.Application.Interfaces;
using SaaS.Domain.Entities;
using SaaS.Domain.Enums;
using SaaS.Application.DTOs;

namespace SaaS.Modules.Banking.Services;

/// <summary>
/// Bank / Cash Control Management Service Implementation.
/// Posts fund transfers as double-entry vouchers into the Finance GL ledger tables.
/// </summary>
public class BankingService : IBankingService
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantContext _tenantContext;
    private readonly IVoucherService _voucherService;
    private readonly IAuditService _auditService;

    public BankingService(
        IApplicationDbContext context,
        ITenantContext tenantContext,
        IVoucherService voucherService,
        IAuditService auditService)
    {
        _context = context;
        _tenantContext = tenantContext;
        _voucherService = voucherService;
        _auditService = auditService;
    }

    /// <summary>
    /// Reads without change tracking, sorted by account name, and maps each row to a DTO; a null
    /// branchId applies no branch filter.
    /// </summary>
    public async Task<List<BankCashAccountDto>> GetAccountsAsync(int? branchId = null, CancellationToken cancellationToken = default)
    {
        var query = _context.BankCashAccounts
            .Include(b => b.Account)
            .AsNoTracking();

        if (branchId.HasValue)
            query = query.Where(b => b.BranchId == branchId.Value);

        var accounts = await query.OrderBy(b => b.AccountName).ToListAsync(cancellationToken);

        return accounts.Select(b => new BankCashAccountDto
        {
            Id = b.Id,
            PublicId = b.PublicId,
            AccountId = b.AccountId,
            AccountName = b.AccountName,
            AccountType = b.AccountType,
            BankName = b.BankName,
            AccountNumberMasked = b.AccountNumberMasked,
            CurrencyCode = b.CurrencyCode,
            CurrentBalance = b.CurrentBalance,
            IsActive = b.IsActive
        }).ToList();
    }

    /// <summary>
    /// Creates the ledger account and its bank/cash record in two separate saves; FirstAsync throws
    /// if the tenant has no account coded 1110.
    /// </summary>
    public async Task<BankCashAccountDto> CreateAccountAsync(CreateBankCashAccountDto dto, CancellationToken cancellationToken = default)
    {
        // Resolve the parent cash/bank GL account
        var parentGlAccount = await _context.Accounts
            .FirstAsync(a => a.TenantId == _tenantContext.TenantId && a.Code == "1110", cancellationToken);

        // Each bank/cash ledger account takes the first free code from 11110 to 11198
        var takenCodes = await _context.Accounts.Where(a => a.Code.StartsWith("111") && a.Code.Length == 5).Select(a => a.Code).ToListAsync(cancellationToken);
        // With 11110 and 11111 already taken, the code chosen is 11112, and if all 89 codes are
        // taken First throws InvalidOperationException. An AccountType of "Cash" maps to the cash
        // category, and any other value maps to bank.
        var glAccount = new Account
        {
            TenantId = _tenantContext.TenantId,
            Code = Enumerable.Range(10, 89).Select(n => $"111{n}").First(code => !takenCodes.Contains(code)),
            Name = dto.AccountName,
            AccountType = AccountType.Asset,
            AccountCategory = dto.AccountType == "Cash" ? AccountCategory.DetailCash : AccountCategory.DetailBank,
            Level = AccountLevel.Detail,
            ParentAccountId = parentGlAccount.Id,
            CurrencyCode = dto.CurrencyCode,
            AllowDirectPosting = true,
            IsReconcilable = true,
            OpeningBalance = dto.OpeningBalance,
            CurrentBalance = dto.OpeningBalance,
            IsActive = true
        };

        _context.Accounts.Add(glAccount);
        // Saving here gives glAccount its key, which the bank record below needs as its AccountId.
        await _context.SaveChangesAsync(cancellationToken);

        // Only the last four characters are kept, so 12345678 becomes ******5678 and 12 becomes
        // ******12, while a blank or missing number stays as the six asterisks alone.
        var maskedNumber = string.IsNullOrWhiteSpace(dto.AccountNumber)
            ? "******"
            : "******" + dto.AccountNumber[^Math.Min(4, dto.AccountNumber.Length)..];

        // Opening and current balance both start at the given opening balance, matching the GL
        // account above, and only the masked form of the account number is stored.
        var bankAccount = new BankCashAccount
        {
            TenantId = _tenantContext.TenantId,
            BranchId = dto.BranchId,
            AccountId = glAccount.Id,
            AccountName = dto.AccountName,
            AccountType = dto.AccountType,
            BankName = dto.BankName,
            BranchName = dto.BranchName,
            AccountNumberMasked = maskedNumber,
            IBAN = dto.IBAN,
            SwiftCode = dto.SwiftCode,
            CurrencyCode = dto.CurrencyCode,
            OpeningBalance = dto.OpeningBalance,
            CurrentBalance = dto.OpeningBalance,
            IsActive = true
        };

        _context.BankCashAccounts.Add(bankAccount);
        await _context.SaveChangesAsync(cancellationToken);

        // No old values are passed because the record is new; only name and type are logged as new
        // values.
        await _auditService.LogAuditAsync(
            AuditAction.Create,
            "BankCashAccount",
            bankAccount.PublicId,
            bankAccount.AccountName,
            null,
            new { bankAccount.AccountName, bankAccount.AccountType },
            "Created bank/cash master account",
            cancellationToken);

        // Returns the saved entity's state, so the masked number and generated ids come from the
        // record rather than the input.
        return new BankCashAccountDto
        {
            Id = bankAccount.Id,
            PublicId = bankAccount.PublicId,
            AccountId = bankAccount.AccountId,
            AccountName = bankAccount.AccountName,
            AccountType = bankAccount.AccountType,
            BankName = bankAccount.BankName,
            AccountNumberMasked = bankAccount.AccountNumberMasked,
            CurrencyCode = bankAccount.CurrencyCode,
            CurrentBalance = bankAccount.CurrentBalance,
            IsActive = bankAccount.IsActive
        };
    }

    /// <summary>
    /// Returns true on success; every failure surfaces as an exception, so callers never receive
    /// false.
    /// </summary>
    public async Task<bool> TransferFundsAsync(BankTransferDto dto, CancellationToken cancellationToken = default)
    {
        // Bad amounts are rejected before any lookup, and same-account transfers are rejected too,
        // since both voucher lines would hit one GL account and cancel out.
        if (dto.Amount <= 0)
            throw new ArgumentException("Transfer amount must be greater than zero.", nameof(dto));

        if (dto.FromBankCashAccountId == dto.ToBankCashAccountId)
            throw new ArgumentException("Source and Destination accounts must be different.", nameof(dto));

        // Both lookups are tracked queries, so the balance changes made below are written by the
        // final SaveChangesAsync.
        var fromAccount = await _context.BankCashAccounts.FirstOrDefaultAsync(b => b.Id == dto.FromBankCashAccountId, cancellationToken);
        var toAccount = await _context.BankCashAccounts.FirstOrDefaultAsync(b => b.Id == dto.ToBankCashAccountId, cancellationToken);

        if (fromAccount == null || toAccount == null)
            throw new KeyNotFoundException("Source or Destination account not found.");

        // Without a current branch, the voucher and both bank transactions fall back to branch 1.
        var branchId = _tenantContext.CurrentBranchId ?? 1;

        // Compile a fresh double-entry general ledger Journal Voucher (Fund Transfer type)
        var voucherDto = new CreateVoucherDto
        {
            BranchId = branchId,
            VoucherType = VoucherType.Transfer,
            VoucherDate = dto.TransferDate,
            ReferenceNo = dto.ReferenceNo,
            Narration = $"Fund transfer from {fromAccount.AccountName} to {toAccount.AccountName}: {dto.Notes}",
            Lines = new List<CreateVoucherLineDto>
            {
                new CreateVoucherLineDto
                {
                    // Debiting the destination and crediting the source by the same amount keeps
                    // the voucher balanced, and because these are asset accounts, the receiving
                    // side grows on the debit.
                    AccountId = toAccount.AccountId, // Debit Target
                    DebitAmount = dto.Amount,
                    CreditAmount = 0,
                    Narration = $"Deposit received from {fromAccount.AccountName}"
                },
                new CreateVoucherLineDto
                {
                    AccountId = fromAccount.AccountId, // Credit Source
                    DebitAmount = 0,
                    CreditAmount = dto.Amount,
                    Narration = $"Withdrawal transfer to {toAccount.AccountName}"
                }
            }
        };

        // The draft has to exist before it can be posted, since posting is addressed by the
        // PublicId the create call returns.
        var createdVoucher = await _voucherService.CreateDraftVoucherAsync(voucherDto, cancellationToken);
        await _voucherService.PostVoucherAsync(createdVoucher.PublicId, cancellationToken);

        // Sync metadata balances cache
        fromAccount.CurrentBalance -= dto.Amount;
        // Cached balances move in step with the voucher: moving 500 from a source at 2,000 to a
        // destination at 300 leaves 1,500 and 800.
        toAccount.CurrentBalance += dto.Amount;

        // Both rows carry the same positive amount and the same VoucherId, so only TransactionType
        // tells the out and in directions apart.
        _context.BankTransactions.Add(new BankTransaction
        {
            TenantId = _tenantContext.TenantId,
            BranchId = branchId,
            BankCashAccountId = fromAccount.Id,
            TransactionDate = dto.TransferDate,
            TransactionType = "Transfer Out",
            Amount = dto.Amount,
            ReferenceNo = dto.ReferenceNo,
            Description = "Transfer to " + toAccount.AccountName,
            VoucherId = createdVoucher.Id
        });

        _context.BankTransactions.Add(new BankTransaction
        {
            TenantId = _tenantContext.TenantId,
            BranchId = branchId,
            BankCashAccountId = toAccount.Id,
            TransactionDate = dto.TransferDate,
            TransactionType = "Transfer In",
            Amount = dto.Amount,
            ReferenceNo = dto.ReferenceNo,
            Description = "Transfer from " + fromAccount.AccountName,
            VoucherId = createdVoucher.Id
        });

        // One save persists both balance changes and both bank transactions together.
        await _context.SaveChangesAsync(cancellationToken);

        // A transfer has no entity id of its own, so the reference number stands in as the audited
        // name.
        await _auditService.LogAuditAsync(
            AuditAction.Create,
            "BankTransfer",
            null,
            dto.ReferenceNo,
            null,
            new { dto.Amount, FromAccount = fromAccount.AccountName, ToAccount = toAccount.AccountName },
            "Executed bank fund transfer",
            cancellationToken);

        return true;
    }

    /// <summary>
    /// Takes both the statement and book balances from the caller rather than computing them, and
    /// throws if the bank account does not exist.
    /// </summary>
    public async Task<bool> ReconcileStatementAsync(BankReconciliationDto dto, CancellationToken cancellationToken = default)
    {
        var account = await _context.BankCashAccounts.FirstOrDefaultAsync(b => b.Id == dto.BankCashAccountId, cancellationToken);
        if (account == null)
            throw new KeyNotFoundException("Bank account not found.");

        // Difference is absolute, so statement 10,000 against book 9,750 and the reverse both give
        // 250 and the sign of the gap is lost; ReconciledBalance is taken to be the statement
        // balance.
        var reconciliation = new BankReconciliation
        {
            TenantId = _tenantContext.TenantId,
            BranchId = _tenantContext.CurrentBranchId ?? 1,
            BankCashAccountId = dto.BankCashAccountId,
            StatementDate = dto.StatementDate,
            StatementEndingBalance = dto.StatementEndingBalance,
            BookBalance = dto.BookBalance,
            ReconciledBalance = dto.StatementEndingBalance,
            Difference = Math.Abs(dto.StatementEndingBalance - dto.BookBalance),
            Status = "Completed"
        };

        // Mark included general ledger lines as formally cleared
        foreach (var entryId in dto.ClearedGeneralLedgerEntryIds)
        {
            // Each id costs one query, and ids with no matching ledger entry are skipped without
            // error.
            var entry = await _context.GeneralLedgerEntries.FirstOrDefaultAsync(g => g.Id == entryId, cancellationToken);
            if (entry != null)
            {
                // Amount is signed, so a debit of 120 gives 120, a credit of 120 gives -120, and a
                // line with both zero gives 0; ClearedDate uses the server's local time.
                reconciliation.Lines.Add(new BankReconciliationLine
                {
                    TenantId = _tenantContext.TenantId,
                    BranchId = _tenantContext.CurrentBranchId ?? 1,
                    GeneralLedgerEntryId = entryId,
                    EntryDate = entry.EntryDate,
                    Amount = entry.DebitAmount > 0 ? entry.DebitAmount : -entry.CreditAmount,
                    IsCleared = true,
                    ClearedDate = DateTime.Now
                });
            }
        }

        // Adding the header also inserts its lines through the Lines collection in the same save.
        _context.BankReconciliations.Add(reconciliation);
        await _context.SaveChangesAsync(cancellationToken);

        // Only the statement ending balance is logged, and the method returns true or throws.
        await _auditService.LogAuditAsync(
            AuditAction.Update,
            "BankReconciliation",
            reconciliation.PublicId,
            account.AccountName,
            null,
            new { dto.StatementEndingBalance },
            "Completed bank statement reconciliation",
            cancellationToken);

        return true;
    }
}
