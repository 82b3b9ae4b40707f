/*
 * Reads and maintains ledger accounts through the application database context, and turns each
 * entity into an AccountDto with MapToDto. MapToDto fills ParentAccountName from the loaded
 * ParentAccount navigation. Create, update and toggle each load or build the entity, save it, and
 * only then write an audit entry, so a failed save leaves no audit record. Create and update
 * return a DTO re-read through GetAccountByIdAsync after saving rather than mapping the tracked
 * entity. Seeding writes a fixed tree of system accounts for a given tenant, and it is the only
 * method that bypasses query filters and matches TenantId itself.
 */
using Microsoft.EntityFrameworkCore;
using SaaS.Application.DTOs;
using SaaS.Application.Interfaces;
using SaaS.Domain.Entities;
using SaaS.Domain.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SaaS.Modules.Accounting.Services;

public class AccountingService : IAccountingService
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantContext _tenantContext;
    private readonly IAuditService _auditService;

    public AccountingService(IApplicationDbContext context, ITenantContext tenantContext, IAuditService auditService)
    {
        _context = context;
        _tenantContext = tenantContext;
        _auditService = auditService;
    }

    /// <summary>
    /// Builds a tree of every account, active or not. It loads all rows ordered by Code, maps them,
    /// indexes them by Id, and then appends each DTO to its parent's Children. Siblings keep
    /// ascending code order, and a child is linked whether it comes before or after its parent.
    /// Example with only the seeded chart: 1100 goes under 1000 and 1110 under 1100, and just the
    /// five heads 1000 to 5000 are returned.
    /// </summary>
    public async Task<List<AccountDto>> GetChartOfAccountsHierarchyAsync(CancellationToken cancellationToken = default)
    {
        var accounts = await _context.Accounts
            .Include(a => a.ParentAccount)
            .OrderBy(a => a.Code)
            .ToListAsync(cancellationToken);

        var dtos = accounts.Select(MapToDto).ToList();
        var lookup = dtos.ToDictionary(a => a.Id);
        var rootList = new List<AccountDto>();

        foreach (var dto in dtos)
        {
            // An account whose parent id is absent from the loaded set is returned as a root
            // rather than dropped.
            if (dto.ParentAccountId.HasValue && lookup.TryGetValue(dto.ParentAccountId.Value, out var parent))
            {
                parent.Children.Add(dto);
            }
            else
            {
                rootList.Add(dto);
            }
        }

        return rootList;
    }

    /// <summary>
    /// Each supplied filter narrows the query with AND, and a null type or category applies no
    /// filter. onlyActive, true by default, hides inactive accounts. Example: type Asset with the
    /// defaults returns the active asset accounts in code order. AsNoTracking keeps the results
    /// detached from the context.
    /// </summary>
    public async Task<List<AccountDto>> GetFlatAccountsAsync(AccountType? type = null, AccountCategory? category = null, bool onlyActive = true, CancellationToken cancellationToken = default)
    {
        var query = _context.Accounts
            .Include(a => a.ParentAccount)
            .AsNoTracking();

        if (type.HasValue)
        {
            query = query.Where(a => a.AccountType == type.Value);
        }

        if (category.HasValue)
        {
            query = query.Where(a => a.AccountCategory == category.Value);
        }

        if (onlyActive)
        {
            query = query.Where(a => a.IsActive);
        }

        // Code is a string, so the ordering is textual: "10000" sorts before "2000".
        var accounts = await query.OrderBy(a => a.Code).ToListAsync(cancellationToken);
        return accounts.Select(MapToDto).ToList();
    }

    /// <summary>
    /// Returns null when no account has the id; ParentAccount is included so the mapped
    /// ParentAccountName is filled.
    /// </summary>
    public async Task<AccountDto?> GetAccountByIdAsync(int id, CancellationToken cancellationToken = default)
    {
        var account = await _context.Accounts
            .Include(a => a.ParentAccount)
            .FirstOrDefaultAsync(a => a.Id == id, cancellationToken);

        return account == null ? null : MapToDto(account);
    }

    /// <summary>
    /// Same lookup keyed by PublicId, also returning null when nothing matches.
    /// </summary>
    public async Task<AccountDto?> GetAccountByPublicIdAsync(Guid publicId, CancellationToken cancellationToken = default)
    {
        var account = await _context.Accounts
            .Include(a => a.ParentAccount)
            .FirstOrDefaultAsync(a => a.PublicId == publicId, cancellationToken);

        return account == null ? null : MapToDto(account);
    }

    public async Task<AccountDto> CreateAccountAsync(CreateAccountDto dto, CancellationToken cancellationToken = default)
    {
        // Check for duplicate code
        var duplicate = await _context.Accounts.AnyAsync(a => a.Code == dto.Code.Trim(), cancellationToken);
        // The check above compares against the trimmed code, which matches how Code is stored
        // below, so " 1100 " collides with an existing "1100". The message quotes the untrimmed
        // input.
        if (duplicate)
        {
            throw new InvalidOperationException($"An account with code '{dto.Code}' already exists for this tenant.");
        }

        // A parent is optional, but when given it must exist and share the new account's
        // AccountType. An Asset parent with a Liability child throws InvalidOperationException.
        // Level is taken from the dto as is.
        if (dto.ParentAccountId.HasValue)
        {
            var parent = await _context.Accounts.FirstOrDefaultAsync(a => a.Id == dto.ParentAccountId.Value, cancellationToken);
            if (parent == null)
            {
                throw new KeyNotFoundException("Parent account not found.");
            }

            if (parent.AccountType != dto.AccountType)
            {
                throw new InvalidOperationException("Child account type must match parent account type.");
            }
        }

        // Code and Name are trimmed, and a blank or whitespace CurrencyCode falls back to the
        // tenant's base currency. CurrentBalance starts equal to OpeningBalance, so an opening
        // balance of 500 shows 500 current. New accounts start active.
        var account = new Account
        {
            TenantId = _tenantContext.TenantId,
            Code = dto.Code.Trim(),
            Name = dto.Name.Trim(),
            Description = dto.Description,
            AccountType = dto.AccountType,
            AccountCategory = dto.AccountCategory,
            Level = dto.Level,
            ParentAccountId = dto.ParentAccountId,
            CurrencyCode = string.IsNullOrWhiteSpace(dto.CurrencyCode) ? _tenantContext.BaseCurrencyCode : dto.CurrencyCode,
            AllowDirectPosting = dto.AllowDirectPosting,
            IsReconcilable = dto.IsReconcilable,
            OpeningBalance = dto.OpeningBalance,
            CurrentBalance = dto.OpeningBalance,
            IsActive = true
        };

        _context.Accounts.Add(account);
        await _context.SaveChangesAsync(cancellationToken);

        await _auditService.LogAuditAsync(
            AuditAction.Create,
            "Account",
            account.PublicId,
            account.Code,
            null,
            new { account.Code, account.Name },
            "Created account",
            cancellationToken);

        // The fresh read loads ParentAccount for ParentAccountName; the null-forgiving operator
        // rests on the row having just been saved.
        return (await GetAccountByIdAsync(account.Id, cancellationToken))!;
    }

    /// <summary>
    /// Only Name, Description, AccountCategory, AllowDirectPosting and IsReconcilable are written.
    /// Code, AccountType, Level, ParentAccountId, CurrencyCode and OpeningBalance in the dto are
    /// ignored, so balances and tree position stay unchanged. An unknown PublicId throws
    /// KeyNotFoundException.
    /// </summary>
    public async Task<AccountDto> UpdateAccountAsync(Guid publicId, CreateAccountDto dto, CancellationToken cancellationToken = default)
    {
        var account = await _context.Accounts.FirstOrDefaultAsync(a => a.PublicId == publicId, cancellationToken);
        if (account == null)
        {
            throw new KeyNotFoundException("Account not found.");
        }

        // For system accounts the dto must repeat the stored code exactly, with no trimming, or
        // the call throws. Other accounts accept any code value, which is then ignored.
        if (account.IsSystemAccount && account.Code != dto.Code)
        {
            throw new InvalidOperationException("System account code cannot be modified.");
        }

        account.Name = dto.Name.Trim();
        account.Description = dto.Description;
        account.AccountCategory = dto.AccountCategory;
        account.AllowDirectPosting = dto.AllowDirectPosting;
        account.IsReconcilable = dto.IsReconcilable;

        await _context.SaveChangesAsync(cancellationToken);

        await _auditService.LogAuditAsync(
            AuditAction.Update,
            "Account",
            account.PublicId,
            account.Code,
            null,
            new { account.Name },
            "Updated account details",
            cancellationToken);

        return (await GetAccountByIdAsync(account.Id, cancellationToken))!;
    }

    /// <summary>
    /// Flips IsActive and returns true, or returns false rather than throwing when the PublicId is
    /// unknown. A system account may be reactivated but not deactivated.
    /// </summary>
    public async Task<bool> ToggleAccountStatusAsync(Guid publicId, CancellationToken cancellationToken = default)
    {
        var account = await _context.Accounts.FirstOrDefaultAsync(a => a.PublicId == publicId, cancellationToken);
        if (account == null)
        {
            return false;
        }

        if (account.IsSystemAccount && account.IsActive)
        {
            throw new InvalidOperationException("System accounts cannot be deactivated.");
        }

        account.IsActive = !account.IsActive;
        await _context.SaveChangesAsync(cancellationToken);

        await _auditService.LogAuditAsync(
            AuditAction.Update,
            "Account",
            account.PublicId,
            account.Code,
            null,
            new { IsActive = account.IsActive },
            $"Toggled active status to {account.IsActive}",
            cancellationToken);

        return true;
    }

    /// <summary>
    /// Writes the standard five-head chart for the given tenant: header accounts take no direct
    /// posting, and each leaf carries the code and category the services look it up by. Does
    /// nothing when the tenant already has accounts.
    /// </summary>
    public async Task SeedStandardChartOfAccountsAsync(int tenantId, CancellationToken cancellationToken = default)
    {
        // IgnoreQueryFilters together with an explicit TenantId match lets this run for a tenant
        // other than the current context's. Any existing account, active or not, makes the call
        // return unchanged, so running it twice seeds once.
        if (await _context.Accounts.IgnoreQueryFilters().AnyAsync(a => a.TenantId == tenantId, cancellationToken))
        {
            return;
        }

        // The tenant's own base currency is preferred; if the tenant row is missing or its value
        // is null, the current context's base currency is used.
        var currencyCode = await _context.Tenants.IgnoreQueryFilters()
            .Where(t => t.Id == tenantId)
            .Select(t => t.BaseCurrencyCode)
            .FirstOrDefaultAsync(cancellationToken) ?? _tenantContext.BaseCurrencyCode;

        // Every parent code is listed before its children, which the loop below needs:
        // byCode[item.Parent] throws KeyNotFoundException if a child comes before its parent.
        var chart = new (string Code, string Name, AccountType Type, AccountCategory Category, AccountLevel Level, string? Parent)[]
        {
            ("1000", "Assets", AccountType.Asset, AccountCategory.OtherCurrentAssets, AccountLevel.FirstLevel, null),
            ("1100", "Current Assets", AccountType.Asset, AccountCategory.OtherCurrentAssets, AccountLevel.SecondLevel, "1000"),
            ("1110", "Cash and Bank", AccountType.Asset, AccountCategory.Cash, AccountLevel.ThirdLevel, "1100"),
            ("1111", "Cash in Hand", AccountType.Asset, AccountCategory.Cash, AccountLevel.Detail, "1110"),
            ("1112", "Bank Accounts", AccountType.Asset, AccountCategory.Bank, AccountLevel.Detail, "1110"),
            ("1120", "Accounts Receivable", AccountType.Asset, AccountCategory.AccountsReceivable, AccountLevel.ThirdLevel, "1100"),
            ("1121", "Trade Receivables", AccountType.Asset, AccountCategory.AccountsReceivable, AccountLevel.Detail, "1120"),
            ("1130", "Inventory", AccountType.Asset, AccountCategory.Inventory, AccountLevel.ThirdLevel, "1100"),
            ("1131", "Stock in Trade", AccountType.Asset, AccountCategory.Inventory, AccountLevel.Detail, "1130"),
            ("2000", "Liabilities", AccountType.Liability, AccountCategory.CurrentLiability, AccountLevel.FirstLevel, null),
            ("2100", "Current Liabilities", AccountType.Liability, AccountCategory.CurrentLiability, AccountLevel.SecondLevel, "2000"),
            ("2110", "Accounts Payable", AccountType.Liability, AccountCategory.AccountsPayable, AccountLevel.ThirdLevel, "2100"),
            ("2111", "Trade Payables", AccountType.Liability, AccountCategory.AccountsPayable, AccountLevel.Detail, "2110"),
            ("2120", "Sales Tax", AccountType.Liability, AccountCategory.TaxPayable, AccountLevel.ThirdLevel, "2100"),
            ("2121", "Sales Tax Payable", AccountType.Liability, AccountCategory.TaxPayable, AccountLevel.Detail, "2120"),
            ("3000", "Equity", AccountType.Equity, AccountCategory.Equity, AccountLevel.FirstLevel, null),
            ("3100", "Owner's Capital", AccountType.Equity, AccountCategory.Equity, AccountLevel.Detail, "3000"),
            ("4000", "Revenue", AccountType.Revenue, AccountCategory.Revenue, AccountLevel.FirstLevel, null),
            ("4100", "Sales", AccountType.Revenue, AccountCategory.Revenue, AccountLevel.SecondLevel, "4000"),
            ("4110", "Product Sales", AccountType.Revenue, AccountCategory.Revenue, AccountLevel.Detail, "4100"),
            ("5000", "Expenses", AccountType.Expense, AccountCategory.OperatingExpense, AccountLevel.FirstLevel, null),
            ("5100", "Cost of Sales", AccountType.Expense, AccountCategory.CostOfSales, AccountLevel.SecondLevel, "5000"),
            ("5110", "Cost of Goods Sold", AccountType.Expense, AccountCategory.CostOfSales, AccountLevel.Detail, "5100"),
            ("5200", "Operating Expenses", AccountType.Expense, AccountCategory.OperatingExpense, AccountLevel.SecondLevel, "5000"),
            ("5210", "General and Administrative Expenses", AccountType.Expense, AccountCategory.OperatingExpense, AccountLevel.Detail, "5200")
        };

        // Parents are linked through the ParentAccount navigation to unsaved entities rather than
        // by id, because no ids exist before saving. EF Core resolves the foreign keys when the
        // single save below inserts the whole graph.
        var byCode = new Dictionary<string, Account>();
        foreach (var item in chart)
        {
            // Only Detail accounts allow direct posting: 1110 Cash and Bank (ThirdLevel) is a
            // header, while 1111 Cash in Hand takes postings. All seeded rows are system accounts,
            // so UpdateAccountAsync keeps their codes and ToggleAccountStatusAsync will not
            // deactivate them.
            var account = new Account
            {
                TenantId = tenantId,
                Code = item.Code,
                Name = item.Name,
                AccountType = item.Type,
                AccountCategory = item.Category,
                Level = item.Level,
                ParentAccount = item.Parent == null ? null : byCode[item.Parent],
                CurrencyCode = currencyCode,
                AllowDirectPosting = item.Level == AccountLevel.Detail,
                IsSystemAccount = true,
                IsActive = true
            };
            byCode[item.Code] = account;
            _context.Accounts.Add(account);
        }

        // No audit entry is written for seeded accounts, and no opening balance is assigned.
        await _context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Every caller includes ParentAccount, so ParentAccountName is null only for accounts without
    /// a parent. Balances are copied as stored, with nothing recomputed.
    /// </summary>
    private static AccountDto MapToDto(Account a)
    {
        return new AccountDto
        {
            Id = a.Id,
            PublicId = a.PublicId,
            Code = a.Code,
            Name = a.Name,
            Description = a.Description,
            AccountType = a.AccountType,
            AccountCategory = a.AccountCategory,
            Level = a.Level,
            ParentAccountId = a.ParentAccountId,
            ParentAccountName = a.ParentAccount?.Name,
            CurrencyCode = a.CurrencyCode,
            IsActive = a.IsActive,
            IsSystemAccount = a.IsSystemAccount,
            AllowDirectPosting = a.AllowDirectPosting,
            OpeningBalance = a.OpeningBalance,
            CurrentBalance = a.CurrentBalance
        };
    }
}
