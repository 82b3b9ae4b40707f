/*
 * Models bank and cash accounts, their transactions and statement reconciliations. Each
 * BankCashAccount links to a ledger Account by AccountId, transactions may link to a voucher, and
 * reconciliation lines refer to general ledger entries by id.
 */
using SaaS.Domain.Common;

namespace SaaS.Domain.Entities;

public class BankCashAccount : TenantEntity
{
    public int? BranchId { get; set; }
    public int AccountId { get; set; }
    public Account? Account { get; set; }
    public string AccountName { get; set; } = string.Empty;
    public string AccountType { get; set; } = string.Empty;
    public string? BankName { get; set; }
    public string? BranchName { get; set; }
    /// <summary>
    /// Only a masked account number is stored, while IBAN and SWIFT code are kept as given.
    /// </summary>
    public string? AccountNumberMasked { get; set; }
    public string? IBAN { get; set; }
    public string? SwiftCode { get; set; }
    public string CurrencyCode { get; set; } = string.Empty;
    public decimal OpeningBalance { get; set; }
    public decimal CurrentBalance { get; set; }
    public bool IsActive { get; set; }
}

public class BankTransaction : TenantEntity
{
    public int? BranchId { get; set; }
    public int BankCashAccountId { get; set; }
    public BankCashAccount? BankCashAccount { get; set; }
    public DateTime TransactionDate { get; set; }
    /// <summary>
    /// A free-text string, so the type enforces no set of values.
    /// </summary>
    public string TransactionType { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string? ReferenceNo { get; set; }
    public string? Description { get; set; }
    public int? VoucherId { get; set; }
    /// <summary>
    /// A flag per transaction, separate from the BankReconciliation records.
    /// </summary>
    public bool IsReconciled { get; set; }
}

public class ChequeRegister : TenantEntity
{
}

public class BankReconciliation : TenantEntity
{
    public int? BranchId { get; set; }
    public int BankCashAccountId { get; set; }
    public DateTime StatementDate { get; set; }
    public decimal StatementEndingBalance { get; set; }
    /// <summary>
    /// Statement and book balances sit side by side with ReconciledBalance and Difference, all as
    /// stored values.
    /// </summary>
    public decimal BookBalance { get; set; }
    public decimal ReconciledBalance { get; set; }
    public decimal Difference { get; set; }
    public string Status { get; set; } = string.Empty;
    public List<BankReconciliationLine> Lines { get; set; } = new();
}

public class BankReconciliationLine : TenantEntity
{
    public int BankReconciliationId { get; set; }
    public int? BranchId { get; set; }
    /// <summary>
    /// Matches a general ledger entry by id, with no navigation property.
    /// </summary>
    public int GeneralLedgerEntryId { get; set; }
    public DateTime EntryDate { get; set; }
    public decimal Amount { get; set; }
    public bool IsCleared { get; set; }
    public DateTime? ClearedDate { get; set; }
}
