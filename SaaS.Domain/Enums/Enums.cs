/*
 * Enumerations for accounts, vouchers, fiscal periods, document status, payment, stock movement,
 * valuation, audit actions and tenants, each numbered from 1, so a field left at the default 0
 * matches no named member. An alias such as RevenueIncome is declared as the member before it, so
 * both names store one number, and ToString, which the Excel export calls, returns only one name
 * for such a number.
 */
namespace SaaS.Domain.Enums;

// Where two files name one value differently, the enum holds both names for that value.

public enum AccountType
{
    Asset = 1,
    Liability = 2,
    Equity = 3,
    Revenue = 4,
    RevenueIncome = Revenue,
    Expense = 5
}

public enum AccountCategory
{
    Cash = 1,
    DetailCash = Cash,
    Bank = 2,
    DetailBank = Bank,
    AccountsReceivable = 3,
    Inventory = 4,
    OtherCurrentAssets = 5,
    FixedAsset = 6,
    NonCurrentAsset = 7,
    AccountsPayable = 8,
    TaxPayable = 9,
    CurrentLiability = 10,
    OtherCurrentLiabilities = 11,
    Equity = 12,
    Revenue = 13,
    CostOfSales = 14,
    CostOfGoodsSold = CostOfSales,
    OperatingExpense = 15
}

public enum AccountLevel
{
    FirstLevel = 1,
    SecondLevel = 2,
    ThirdLevel = 3,
    FourthLevel = 4,
    FifthLevel = 5,
    /// <summary>
    /// Detail is the fifth and deepest level, not a level of its own.
    /// </summary>
    Detail = FifthLevel
}

public enum VoucherType
{
    Journal = 1,
    CashPayment = 2,
    CashReceipt = 3,
    BankPayment = 4,
    BankReceipt = 5,
    Contra = 6,
    Transfer = 7,
    Purchase = 8,
    Sales = 9,
    DebitNote = 10,
    CreditNote = 11,
    Opening = 12,
    OpeningBalance = Opening,
    Adjustment = 13,
    Reversal = 14,
    Closing = 15
}

public enum VoucherStatus
{
    Draft = 1,
    Submitted = 2,
    /// <summary>
    /// Submitted and PendingApproval are one value, 2, so a voucher awaiting approval is stored as
    /// a submitted one.
    /// </summary>
    PendingApproval = Submitted,
    Approved = 3,
    Rejected = 4,
    Posted = 5,
    Cancelled = 6,
    Reversed = 7
}

public enum PeriodStatus
{
    Open = 1,
    SoftLocked = 2,
    Locked = 3,
    HardLocked = Locked,
    Closed = 4
}

public enum InvoiceStatus
{
    Draft = 1,
    Posted = 2,
    Confirmed = Posted,
    PartiallyPaid = 3,
    Paid = 4,
    Cancelled = 5
}

public enum BillStatus
{
    Draft = 1,
    Posted = 2,
    Confirmed = Posted,
    PartiallyPaid = 3,
    Paid = 4,
    Cancelled = 5
}

public enum PaymentMethod
{
    Cash = 1,
    BankTransfer = 2
}

public enum StockMovementType
{
    PurchaseIn = 1,
    Sale = 2,
    CustomerReturn = 3,
    Adjustment = 4,
    AdjustmentIn = 5,
    Transfer = 6,
    TransferIn = 7
}

public enum ValuationMethod
{
    WeightedAverage = 1
}

public enum AuditAction
{
    Create = 1,
    Created = Create,
    Update = 2,
    Edit = Update,
    Delete = 3,
    Post = 4,
    Posted = Post,
    Cancel = 5,
    Cancelled = Cancel,
    Approve = 6,
    Reject = 7,
    Reverse = 8,
    PeriodClose = 9
}

public enum TenantStatus
{
    /// <summary>
    /// Active is the only status; the startup seed gives tenant 1 this value.
    /// </summary>
    Active = 1
}
