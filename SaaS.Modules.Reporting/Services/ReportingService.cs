/*
 * Builds read-only financial reports from the application database context: dashboard figures,
 * trial balance, general ledger, profit and loss, balance sheet, and customer and vendor aging.
 * Each public method runs its own queries and returns a fresh DTO. The methods share no state
 * beyond the two injected dependencies, so they can be called in any order. Most methods pull raw
 * rows or single columns with ToListAsync, then sum, group or sort them in memory. An optional
 * branchId adds a BranchId filter to the queries that check it, and the tenant context supplies
 * only header text and the currency code.
 */
using Microsoft.EntityFrameworkCore;
using SaaS.Application.DTOs;
using SaaS.Application.Interfaces;
using SaaS.Domain.Entities;
using SaaS.Domain.Common;
using SaaS.Domain.Enums;

namespace SaaS.Modules.Reporting.Services;

/// <summary>
/// Implements IReportingService. Within a method, every query is awaited before the next one
/// starts, so only one operation runs on the shared context at a time.
/// </summary>
public class ReportingService : IReportingService
{
    /// <summary>
    /// Source of every entity set queried here. It is only read, never saved.
    /// </summary>
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// Read only for TenantName, CurrentBranchName and BaseCurrencyCode in report headers. It plays
    /// no part in filtering rows.
    /// </summary>
    private readonly ITenantContext _tenantContext;

    /// <summary>
    /// Stores the dependencies and does no work of its own, so construction cannot fail on data.
    /// </summary>
    public ReportingService(IApplicationDbContext context, ITenantContext tenantContext)
    {
        _context = context;
        _tenantContext = tenantContext;
    }

    /// <summary>
    /// Gathers balances, month-to-date profit, voucher counts and three short lists into one DTO.
    /// branchId narrows only the cash/bank accounts and the month's ledger entries. Customers,
    /// vendors, products and vouchers are read without a branch filter.
    /// </summary>
    public async Task<DashboardMetricsDto> GetDashboardMetricsAsync(int? branchId = null, CancellationToken cancellationToken = default)
    {
        // Accounts are split by the literal AccountType strings "Cash" and "Bank". Any other value
        // lands in neither total.
        var cashQuery = _context.BankCashAccounts.Where(b => b.AccountType == "Cash");
        var bankQuery = _context.BankCashAccounts.Where(b => b.AccountType == "Bank");

        if (branchId.HasValue)
        {
            cashQuery = cashQuery.Where(b => b.BranchId == branchId.Value);
            bankQuery = bankQuery.Where(b => b.BranchId == branchId.Value);
        }

        // Balances are materialised and then summed in memory, so an empty set yields 0 rather
        // than a null aggregate.
        var cashInHand = (await cashQuery.Select(b => b.CurrentBalance).ToListAsync(cancellationToken)).Sum();
        var bankBalance = (await bankQuery.Select(b => b.CurrentBalance).ToListAsync(cancellationToken)).Sum();

        // Receivables, payables and inventory valuation are plain sums of the stored running
        // balance or valuation on each row, not values recomputed from the ledger.
        var totalReceivables = (await _context.Customers.Select(c => c.CurrentBalance).ToListAsync(cancellationToken)).Sum();
        var totalPayables = (await _context.Vendors.Select(v => v.CurrentBalance).ToListAsync(cancellationToken)).Sum();
        var inventoryValuation = (await _context.Products.Select(p => p.CurrentValuation).ToListAsync(cancellationToken)).Sum();

        // DateTime.Now is local server time, so the "current month" follows the server's clock.
        var today = DateTime.Now;
        var startOfMonth = new DateTime(today.Year, today.Month, 1);
        // Both bounds are inclusive and fall on the first and last calendar day. For a 30-day
        // month, AddMonths(1) gives day 1 of the next month, and AddDays(-1) steps back to day 30
        // at midnight.
        var endOfMonth = startOfMonth.AddMonths(1).AddDays(-1);

        // The Account navigation is included because both revenue and expense filters below test
        // the account's type and category.
        var monthQuery = _context.GeneralLedgerEntries
            .Include(g => g.Account)
            .Where(g => g.EntryDate >= startOfMonth && g.EntryDate <= endOfMonth);

        if (branchId.HasValue)
            monthQuery = monthQuery.Where(g => g.BranchId == branchId.Value);

        // monthQuery is reused for two separate database round trips. Revenue is credit minus
        // debit, so a revenue entry of 0 debit and 500 credit adds 500.
        var monthRevenue = (await monthQuery
            .Where(g => g.Account != null && g.Account!.AccountType == AccountType.Revenue)
            .Select(g => g.BaseCreditAmount - g.BaseDebitAmount)
            .ToListAsync(cancellationToken)).Sum();
        // An entry counts as expense if its account is of Expense type or has the CostOfSales
        // category. Its sign is debit minus credit, so a refund posted as a credit lowers the
        // total.
        var monthExpense = (await monthQuery
            .Where(g => g.Account != null && (g.Account!.AccountType == AccountType.Expense || g.Account!.AccountCategory == AccountCategory.CostOfSales))
            .Select(g => g.BaseDebitAmount - g.BaseCreditAmount)
            .ToListAsync(cancellationToken)).Sum();

        // Two separate counts, one per status. A voucher in any other status is counted in
        // neither.
        var draftVouchersCount = await _context.Vouchers.CountAsync(v => v.Status == VoucherStatus.Draft, cancellationToken);
        var pendingApprovalsCount = await _context.Vouchers.CountAsync(v => v.Status == VoucherStatus.PendingApproval, cancellationToken);

        // Service items are excluded because they hold no stock. A product exactly at its reorder
        // level already counts as low.
        var lowStockItemsCount = await _context.Products
            .CountAsync(p => p.CurrentStockQuantity <= p.ReorderLevel && !p.IsServiceItem, cancellationToken);

        // Newest six vouchers come first. Id breaks ties between vouchers on the same date, so the
        // order is stable. Amount shows TotalDebit as the voucher's size.
        var recentVouchers = await _context.Vouchers
            .OrderByDescending(v => v.VoucherDate).ThenByDescending(v => v.Id)
            .Take(6)
            .Select(v => new RecentVoucherSummaryDto
            {
                PublicId = v.PublicId,
                VoucherNumber = v.VoucherNumber,
                VoucherType = v.VoucherType,
                VoucherDate = v.VoucherDate,
                Amount = v.TotalDebit,
                Status = v.Status
            }).ToListAsync(cancellationToken);

        // Every customer is projected and loaded, and only then ordered and cut to five in memory.
        // A null phone displays as "-".
        var topCustomersRaw = await _context.Customers
            .Select(c => new DashboardCustomerSummaryDto
            {
                Name = c.Name,
                Phone = c.Phone ?? "-",
                BalanceDue = c.CurrentBalance,
                Status = c.IsActive ? "Active" : "Inactive"
            }).ToListAsync(cancellationToken);
        var topCustomers = topCustomersRaw.OrderByDescending(c => c.BalanceDue).Take(5).ToList();

        // Every product is loaded, including service items and items above reorder level. The unit
        // name falls back to "Units" when no base unit is linked.
        var lowStockRaw = await _context.Products
            .Include(p => p.BaseUnit)
            .Select(p => new { Sku = p.SKU, Name = p.Name, CurrentStock = p.CurrentStockQuantity, ReorderLevel = p.ReorderLevel, Unit = p.BaseUnit != null ? p.BaseUnit.Name : "Units" })
            .ToListAsync(cancellationToken);
        // Sorting by stock minus reorder level puts the deepest shortfall first. Stock 2 with
        // reorder 10 gives -8 and ranks before stock 5 with reorder 8, which gives -3. Only five
        // are kept, and they may include products that are not low.
        var lowStockItems = lowStockRaw
            .OrderBy(p => p.CurrentStock - p.ReorderLevel)
            .Take(5)
            .Select(p => new DashboardLowStockDto
            {
                Sku = p.Sku,
                Name = p.Name,
                CurrentStock = p.CurrentStock,
                ReorderLevel = p.ReorderLevel,
                Unit = p.Unit
            })
            .ToList();

        // MonthNetProfit is derived here as revenue minus expense rather than queried.
        return new DashboardMetricsDto
        {
            CashInHand = cashInHand,
            BankBalance = bankBalance,
            TotalReceivables = totalReceivables,
            TotalPayables = totalPayables,
            InventoryValuation = inventoryValuation,
            MonthRevenue = monthRevenue,
            MonthExpense = monthExpense,
            MonthNetProfit = monthRevenue - monthExpense,
            DraftVouchersCount = draftVouchersCount,
            PendingApprovalsCount = pendingApprovalsCount,
            LowStockItemsCount = lowStockItemsCount,
            RecentVouchers = recentVouchers,
            TopCustomers = topCustomers,
            LowStockItems = lowStockItems
        };
    }

    /// <summary>
    /// Lists each active detail-level account with opening, period and closing columns up to
    /// asOfDate. Period totals come from all ledger entries dated on or before asOfDate, optionally
    /// for one branch.
    /// </summary>
    public async Task<TrialBalanceReportDto> GetTrialBalanceReportAsync(DateTime asOfDate, int? branchId = null, CancellationToken cancellationToken = default)
    {
        // Fetch only leaf accounts (Level 4, detail accounts)
        var leafAccounts = await _context.Accounts
            .Where(a => a.Level == AccountLevel.Detail && a.IsActive)
            .OrderBy(a => a.Code)
            .ToListAsync(cancellationToken);

        // The date bound is inclusive and there is no lower bound, so "period" here means
        // everything up to asOfDate.
        var transactionsQuery = _context.GeneralLedgerEntries
            .Where(g => g.EntryDate <= asOfDate);

        if (branchId.HasValue)
            transactionsQuery = transactionsQuery.Where(g => g.BranchId == branchId.Value);

        // Only account id and base-currency amounts are pulled, keeping the in-memory grouping
        // light.
        var rawGroupedTransactions = await transactionsQuery
            .Select(g => new
            {
                g.AccountId,
                Debit = g.BaseDebitAmount,
                Credit = g.BaseCreditAmount
            })
            .ToListAsync(cancellationToken);

        // Now group in memory using standard LINQ
        var transactionGroups = rawGroupedTransactions
            .GroupBy(g => g.AccountId)
            .Select(g => new
            {
                AccountId = g.Key,
                TotalDebit = g.Sum(x => x.Debit),
                TotalCredit = g.Sum(x => x.Credit)
            })
            .ToList()
            .ToDictionary(g => g.AccountId, g => g);

        // Built in leaf-account order, so report rows follow account code.
        var reportItems = new List<TrialBalanceItemDto>();

        foreach (var account in leafAccounts)
        {
            decimal periodDebit = 0;
            decimal periodCredit = 0;

            // Accounts with no ledger entries keep zero period amounts rather than being dropped
            // here.
            if (transactionGroups.TryGetValue(account.Id, out var group))
            {
                periodDebit = group.TotalDebit;
                periodCredit = group.TotalCredit;
            }

            // Opening balance is treated as Debit if positive, Credit if negative
            decimal openingDebit = account.OpeningBalance > 0 ? account.OpeningBalance : 0;
            // The sign of OpeningBalance picks the side. For example, -300 gives openingCredit 300
            // and openingDebit 0.
            decimal openingCredit = account.OpeningBalance < 0 ? Math.Abs(account.OpeningBalance) : 0;

            // Adjust total period activity to account opening balance side
            decimal closingDebit;
            decimal closingCredit;

            // Debit-natured types net debit minus credit. A negative result moves to the credit
            // column. Opening 100 debit with period debit 50 and credit 200 gives net -50, so
            // closingCredit is 50.
            if (account.AccountType == AccountType.Asset || account.AccountType == AccountType.Expense)
            {
                var net = (openingDebit - openingCredit) + (periodDebit - periodCredit);
                if (net >= 0)
                {
                    closingDebit = net;
                    closingCredit = 0;
                }
                else
                {
                    closingDebit = 0;
                    closingCredit = Math.Abs(net);
                }
            }
            else // Liability, Equity, Revenue
            {
                // Every other type nets credit minus debit. Opening credit 500 with period credit
                // 100 gives closingCredit 600, and an overdrawn result moves to the debit column.
                var net = (openingCredit - openingDebit) + (periodCredit - periodDebit);
                if (net >= 0)
                {
                    closingDebit = 0;
                    closingCredit = net;
                }
                else
                {
                    closingDebit = Math.Abs(net);
                    closingCredit = 0;
                }
            }

            // Skip accounts with no opening balance and no activity
            if (periodDebit > 0 || periodCredit > 0 || account.OpeningBalance != 0)
            {
                // An account whose entries net to zero is still listed as long as some debit or
                // credit was posted.
                reportItems.Add(new TrialBalanceItemDto
                {
                    AccountId = account.Id,
                    AccountCode = account.Code,
                    AccountName = account.Name,
                    AccountType = account.AccountType,
                    AccountCategory = account.AccountCategory,
                    OpeningDebit = openingDebit,
                    OpeningCredit = openingCredit,
                    PeriodDebit = periodDebit,
                    PeriodCredit = periodCredit,
                    ClosingDebit = closingDebit,
                    ClosingCredit = closingCredit
                });
            }
        }

        // The branch label comes from the tenant context's current branch, not from a lookup of
        // branchId. With no branch, a fixed company-wide label is shown.
        return new TrialBalanceReportDto
        {
            TenantName = _tenantContext.TenantName,
            BranchName = branchId.HasValue ? _tenantContext.CurrentBranchName : "All Branches (Company-Wide)",
            AsOfDate = asOfDate,
            CurrencyCode = _tenantContext.BaseCurrencyCode,
            Items = reportItems
        };
    }

    /// <summary>
    /// Produces one account's entries between fromDate and toDate with a running balance. Throws
    /// KeyNotFoundException when the id matches no account. The account lookup itself ignores
    /// branchId.
    /// </summary>
    public async Task<GeneralLedgerReportDto> GetGeneralLedgerReportAsync(int accountId, DateTime fromDate, DateTime toDate, int? branchId = null, CancellationToken cancellationToken = default)
    {
        var account = await _context.Accounts.FirstOrDefaultAsync(a => a.Id == accountId, cancellationToken);
        if (account == null)
            throw new KeyNotFoundException("Account not found.");

        // Fetch prior period transactions to establish correct true opening balance
        var priorEntriesQuery = _context.GeneralLedgerEntries
            .Where(g => g.AccountId == accountId && g.EntryDate < fromDate);

        if (branchId.HasValue)
            priorEntriesQuery = priorEntriesQuery.Where(g => g.BranchId == branchId.Value);

        // Prior debits and credits are fetched in two round trips on the same query. The date
        // bound is strict, so entries on fromDate belong to the period, not the opening.
        var priorDebit = (await priorEntriesQuery.Select(g => g.BaseDebitAmount).ToListAsync(cancellationToken)).Sum();
        var priorCredit = (await priorEntriesQuery.Select(g => g.BaseCreditAmount).ToListAsync(cancellationToken)).Sum();

        decimal openingBalance;
        if (account.AccountType == AccountType.Asset || account.AccountType == AccountType.Expense)
        {
            // Asset and Expense openings add prior net debits to the stored opening balance.
            openingBalance = account.OpeningBalance + (priorDebit - priorCredit);
        }
        else
        {
            // For other types, both branches amount to negating the stored opening balance,
            // turning a credit-side negative into a positive balance. Stored -1000 with prior
            // credit 300 and debit 100 gives 1200.
            openingBalance = (account.OpeningBalance < 0 ? Math.Abs(account.OpeningBalance) : -account.OpeningBalance) + (priorCredit - priorDebit);
        }

        // Query actual period active transactions
        var query = _context.GeneralLedgerEntries
            .Where(g => g.AccountId == accountId && g.EntryDate >= fromDate && g.EntryDate <= toDate);

        if (branchId.HasValue)
            query = query.Where(g => g.BranchId == branchId.Value);

        // Ordering by date then Id fixes the sequence of same-day entries, which the running
        // balance depends on.
        var entries = await query
            .OrderBy(g => g.EntryDate)
            .ThenBy(g => g.Id)
            .ToListAsync(cancellationToken);

        var reportEntries = new List<GeneralLedgerItemDto>();
        // The running balance starts from the opening figure, so with no entries the closing
        // balance equals the opening balance.
        decimal runningBalance = openingBalance;

        foreach (var entry in entries)
        {
            // The sign rule matches the opening calculation, so the running balance stays on the
            // account's natural side.
            if (account.AccountType == AccountType.Asset || account.AccountType == AccountType.Expense)
            {
                runningBalance += entry.BaseDebitAmount - entry.BaseCreditAmount;
            }
            else
            {
                runningBalance += entry.BaseCreditAmount - entry.BaseDebitAmount;
            }

            reportEntries.Add(new GeneralLedgerItemDto
            {
                EntryDate = entry.EntryDate,
                PostingDate = entry.PostingDate,
                VoucherNumber = entry.VoucherNumber,
                VoucherType = entry.VoucherType,
                ReferenceNo = entry.ReferenceNo,
                Narration = entry.Narration,
                DebitAmount = entry.BaseDebitAmount,
                CreditAmount = entry.BaseCreditAmount,
                RunningBalance = runningBalance
            });
        }

        // AccountType is sent as the enum's name string, unlike the trial balance, which sends the
        // enum itself.
        return new GeneralLedgerReportDto
        {
            AccountId = account.Id,
            AccountCode = account.Code,
            AccountName = account.Name,
            AccountType = account.AccountType.ToString(),
            FromDate = fromDate,
            ToDate = toDate,
            OpeningBalance = openingBalance,
            Entries = reportEntries,
            ClosingBalance = runningBalance
        };
    }

    /// <summary>
    /// Sums each account's base-currency debits and credits for entries from fromDate to toDate
    /// inclusive. Revenue and Expense accounts are then placed into statement sections. Entries on
    /// accounts of any other type are read but not reported.
    /// </summary>
    public async Task<ProfitAndLossReportDto> GetProfitAndLossReportAsync(DateTime fromDate, DateTime toDate, int? branchId = null, CancellationToken cancellationToken = default)
    {
        var query = _context.GeneralLedgerEntries
            .Include(g => g.Account)
            .Where(g => g.EntryDate >= fromDate && g.EntryDate <= toDate);

        if (branchId.HasValue)
            query = query.Where(g => g.BranchId == branchId.Value);

        // Entries with no loaded account are dropped before projection, so the null-forgiving
        // accesses that follow are safe to evaluate.
        var groupedQuery = query
            .Where(g => g.Account != null)
            .Select(g => new
            {
                AccountId = g.AccountId,
                Code = g.Account!.Code,
                Name = g.Account!.Name,
                AccountType = g.Account!.AccountType,
                AccountCategory = g.Account!.AccountCategory,
                Debit = g.BaseDebitAmount,
                Credit = g.BaseCreditAmount
            });

        // Now group in memory using standard LINQ
        var groups = (await groupedQuery.ToListAsync(cancellationToken))
            .GroupBy(g => new { g.AccountId, g.Code, g.Name, g.AccountType, g.AccountCategory })
            .Select(g => new
            {
                g.Key.AccountId,
                g.Key.Code,
                g.Key.Name,
                g.Key.AccountType,
                g.Key.AccountCategory,
                TotalDebit = g.Sum(x => x.Debit),
                TotalCredit = g.Sum(x => x.Credit)
            })
            .ToList();

        // The DTO's section lists are filled by Add below. They are expected to be initialised by
        // the DTO itself.
        var reportDto = new ProfitAndLossReportDto
        {
            TenantName = _tenantContext.TenantName,
            FromDate = fromDate,
            ToDate = toDate
        };

        foreach (var group in groups)
        {
            // Revenue is shown as credit minus debit. An account netting exactly to zero is left
            // out.
            if (group.AccountType == AccountType.Revenue)
            {
                var amount = group.TotalCredit - group.TotalDebit;
                if (amount != 0)
                {
                    reportDto.OperatingRevenues.Add(new FinancialStatementItemDto
                    {
                        GroupName = "Operating Revenue",
                        AccountCode = group.Code,
                        AccountName = group.Name,
                        Amount = amount
                    });
                }
            }
            else if (group.AccountType == AccountType.Expense)
            {
                var amount = group.TotalDebit - group.TotalCredit;
                if (amount != 0)
                {
                    // Among Expense accounts, only the CostOfSales category goes to Cost of Sales.
                    // Every other category is reported as an operating expense.
                    if (group.AccountCategory == AccountCategory.CostOfSales)
                    {
                        reportDto.CostOfSales.Add(new FinancialStatementItemDto
                        {
                            GroupName = "Cost of Sales",
                            AccountCode = group.Code,
                            AccountName = group.Name,
                            Amount = amount
                        });
                    }
                    else
                    {
                        reportDto.OperatingExpenses.Add(new FinancialStatementItemDto
                        {
                            GroupName = "Operating Expenses",
                            AccountCode = group.Code,
                            AccountName = group.Name,
                            Amount = amount
                        });
                    }
                }
            }
        }

        return reportDto;
    }

    /// <summary>
    /// Builds asset, liability and equity sections from all ledger entries up to asOfDate.
    /// Accounts' stored OpeningBalance values are not read here, so only posted entries count.
    /// </summary>
    public async Task<BalanceSheetReportDto> GetBalanceSheetReportAsync(DateTime asOfDate, int? branchId = null, CancellationToken cancellationToken = default)
    {
        var query = _context.GeneralLedgerEntries
            .Include(g => g.Account)
            .Where(g => g.EntryDate <= asOfDate);

        if (branchId.HasValue)
            query = query.Where(g => g.BranchId == branchId.Value);

        var groupedQuery = query
            .Where(g => g.Account != null)
            .Select(g => new
            {
                AccountId = g.AccountId,
                Code = g.Account!.Code,
                Name = g.Account!.Name,
                AccountType = g.Account!.AccountType,
                AccountCategory = g.Account!.AccountCategory,
                Debit = g.BaseDebitAmount,
                Credit = g.BaseCreditAmount
            });

        // Now group in memory using standard LINQ
        var groups = (await groupedQuery.ToListAsync(cancellationToken))
            .GroupBy(g => new { g.AccountId, g.Code, g.Name, g.AccountType, g.AccountCategory })
            .Select(g => new
            {
                g.Key.AccountId,
                g.Key.Code,
                g.Key.Name,
                g.Key.AccountType,
                g.Key.AccountCategory,
                TotalDebit = g.Sum(x => x.Debit),
                TotalCredit = g.Sum(x => x.Credit)
            })
            .ToList();

        var reportDto = new BalanceSheetReportDto
        {
            TenantName = _tenantContext.TenantName,
            AsOfDate = asOfDate
        };

        foreach (var group in groups)
        {
            // Assets net debit minus credit. NonCurrentAsset and FixedAsset categories go to
            // non-current assets, and every other category to current assets.
            if (group.AccountType == AccountType.Asset)
            {
                var amount = group.TotalDebit - group.TotalCredit;
                if (amount != 0)
                {
                    if (group.AccountCategory == AccountCategory.NonCurrentAsset || group.AccountCategory == AccountCategory.FixedAsset)
                    {
                        reportDto.NonCurrentAssets.Add(new FinancialStatementItemDto
                        {
                            GroupName = "Non-Current Assets",
                            AccountCode = group.Code,
                            AccountName = group.Name,
                            Amount = amount
                        });
                    }
                    else
                    {
                        reportDto.CurrentAssets.Add(new FinancialStatementItemDto
                        {
                            GroupName = "Current Assets",
                            AccountCode = group.Code,
                            AccountName = group.Name,
                            Amount = amount
                        });
                    }
                }
            }
            else if (group.AccountType == AccountType.Liability)
            {
                // Every liability account goes to CurrentLiabilities whatever its category.
                var amount = group.TotalCredit - group.TotalDebit;
                if (amount != 0)
                {
                    reportDto.CurrentLiabilities.Add(new FinancialStatementItemDto
                    {
                        GroupName = "Current Liabilities",
                        AccountCode = group.Code,
                        AccountName = group.Name,
                        Amount = amount
                    });
                }
            }
            else if (group.AccountType == AccountType.Equity)
            {
                var amount = group.TotalCredit - group.TotalDebit;
                if (amount != 0)
                {
                    reportDto.Equity.Add(new FinancialStatementItemDto
                    {
                        GroupName = "Equity",
                        AccountCode = group.Code,
                        AccountName = group.Name,
                        Amount = amount
                    });
                }
            }
        }

        // Inject current profit/loss period earnings into Equity to balance the sheet
        var totalRev = groups.Where(g => g.AccountType == AccountType.Revenue).Sum(g => g.TotalCredit - g.TotalDebit);
        // Unlike the profit and loss report, cost of sales is not split out here, because all
        // Expense-type accounts are summed together. The range is every entry up to asOfDate, not
        // one period.
        var totalExp = groups.Where(g => g.AccountType == AccountType.Expense).Sum(g => g.TotalDebit - g.TotalCredit);
        var netProfit = totalRev - totalExp;

        // The synthetic earnings line uses the fixed code "3199" and is added only when revenue
        // and expense do not cancel out.
        if (netProfit != 0)
        {
            reportDto.Equity.Add(new FinancialStatementItemDto
            {
                GroupName = "Equity",
                AccountCode = "3199",
                AccountName = "Current Period Net Earnings",
                Amount = netProfit
            });
        }

        return reportDto;
    }

    /// <summary>
    /// Buckets each customer's open invoice balances by days past due as of asOfDate. Only
    /// Confirmed or PartiallyPaid invoices dated on or before asOfDate with a positive balance are
    /// included.
    /// </summary>
    public async Task<List<AgingBucketDto>> GetCustomerAgingReportAsync(DateTime asOfDate, int? branchId = null, CancellationToken cancellationToken = default)
    {
        var invoicesQuery = _context.SalesInvoices
            .Include(i => i.Customer)
            .Where(i => i.InvoiceDate <= asOfDate && (i.Status == InvoiceStatus.Confirmed || i.Status == InvoiceStatus.PartiallyPaid) && i.BalanceDue > 0);

        if (branchId.HasValue)
            invoicesQuery = invoicesQuery.Where(i => i.BranchId == branchId.Value);

        var invoices = await invoicesQuery.ToListAsync(cancellationToken);

        // Customer is included in the query, so its Code and Name are available for the grouping
        // key.
        var grouped = invoices.GroupBy(i => new { i.CustomerId, i.Customer.Code, i.Customer.Name });
        var reportRows = new List<AgingBucketDto>();

        foreach (var group in grouped)
        {
            var row = new AgingBucketDto
            {
                PartnerId = group.Key.CustomerId,
                PartnerCode = group.Key.Code,
                PartnerName = group.Key.Name
            };

            foreach (var invoice in group)
            {
                // TimeSpan.Days drops the fractional day, so 30 days and 23 hours counts as 30.
                // Due 45 days before asOfDate lands in Days31To60. A due date on or after asOfDate
                // goes to Current.
                var days = (asOfDate - invoice.DueDate).Days;
                if (days <= 0)
                    row.Current += invoice.BalanceDue;
                else if (days <= 30)
                    row.Days1To30 += invoice.BalanceDue;
                else if (days <= 60)
                    row.Days31To60 += invoice.BalanceDue;
                else if (days <= 90)
                    row.Days61To90 += invoice.BalanceDue;
                else
                    row.DaysOver90 += invoice.BalanceDue;
            }

            reportRows.Add(row);
        }

        // Rows are sorted by partner name. Customers with no qualifying invoices produce no row.
        return reportRows.OrderBy(r => r.PartnerName).ToList();
    }

    /// <summary>
    /// Mirrors the customer aging report for purchase bills, using BillDate, BillStatus and the
    /// bill's Vendor in place of invoice fields.
    /// </summary>
    public async Task<List<AgingBucketDto>> GetVendorAgingReportAsync(DateTime asOfDate, int? branchId = null, CancellationToken cancellationToken = default)
    {
        var billsQuery = _context.PurchaseBills
            .Include(b => b.Vendor)
            .Where(b => b.BillDate <= asOfDate && (b.Status == BillStatus.Confirmed || b.Status == BillStatus.PartiallyPaid) && b.BalanceDue > 0);

        if (branchId.HasValue)
            billsQuery = billsQuery.Where(b => b.BranchId == branchId.Value);

        var bills = await billsQuery.ToListAsync(cancellationToken);

        // Vendor is included in the query, so its Code and Name can form the grouping key.
        var grouped = bills.GroupBy(b => new { b.VendorId, b.Vendor.Code, b.Vendor.Name });
        var reportRows = new List<AgingBucketDto>();

        foreach (var group in grouped)
        {
            var row = new AgingBucketDto
            {
                PartnerId = group.Key.VendorId,
                PartnerCode = group.Key.Code,
                PartnerName = group.Key.Name
            };

            foreach (var bill in group)
            {
                // Same truncating day count and bucket limits as the customer report. For example,
                // due 95 days before asOfDate falls in DaysOver90.
                var days = (asOfDate - bill.DueDate).Days;
                if (days <= 0)
                    row.Current += bill.BalanceDue;
                else if (days <= 30)
                    row.Days1To30 += bill.BalanceDue;
                else if (days <= 60)
                    row.Days31To60 += bill.BalanceDue;
                else if (days <= 90)
                    row.Days61To90 += bill.BalanceDue;
                else
                    row.DaysOver90 += bill.BalanceDue;
            }

            reportRows.Add(row);
        }

        // Ordered by vendor name. Vendors with no open bills are absent.
        return reportRows.OrderBy(r => r.PartnerName).ToList();
    }
}
