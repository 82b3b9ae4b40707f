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

/// <summary>
/// Chart-of-accounts operations for the current tenant; every write is saved first, then logged to
/// the audit service.
/// </summary>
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
    /// Returns the chart as a tree of root accounts, each with nested Children, ordered by code at
    /// every level because children are appended in the sorted order.
    /// </summary>
    public async Task<List<AccountDto>> GetChartOfAccountsHierarchyAsync(CancellationToken cancellationToken = default)
    {
        var accounts = await _context.Accounts
            .Include(a => a.ParentAccount)
            .OrderBy(a => a.Code)
            .ToListAsync(cancellationToken);

        // Children are attached to the mapped DTOs through a lookup keyed by Id, so duplicate Ids
        // would make ToDictionary throw.
        var dtos = accounts.Select(MapToDto).ToList();
        var lookup = dtos.ToDictionary(a => a.Id);
        var rootList = new List<AccountDto>();

        foreach (var dto in dtos)
        {
            // An account whose parent is not in the loaded set is shown as a root rather than
            // dropped.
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
    /// Filters combine with AND; with no type or category given and onlyActive true, this returns
    /// every active account sorted by code.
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

        var accounts = await query.OrderBy(a => a.Code).ToListAsync(cancellationToken);
        return accounts.Select(MapToDto).ToList();
    }

    public async Task<AccountDto?> GetAccountByIdAsync(int id, CancellationToken cancellationToken = default)
    {
        var account = await _context.Accounts
            .Include(a => a.ParentAccount)
            .FirstOrDefaultAsync(a => a.Id == id, cancellationToken);

        // Null when no account has that Id.
        return account == null ? null : MapToDto(account);
    }

    public async Task<AccountDto?> GetAccountByPublicIdAsync(Guid publicId, CancellationToken cancellationToken = default)
    {
        var account = await _context.Accounts
            .Include(a => a.ParentAccount)
            .FirstOrDefaultAsync(a => a.PublicId == publicId, cancellationToken);

        return account == null ? null : MapToDto(account);
    }

    /// <summary>
    /// Rejects a duplicate code or a missing or type-mismatched parent, then stores the trimmed
    /// code and name and starts the current balance at the opening balance.
    /// </summary>
    public async Task<AccountDto> CreateAccountAsync(CreateAccountDto dto, CancellationToken cancellationToken = default)
    {
        // Check for duplicate code
        var duplicate = await _context.Accounts.AnyAsync(a => a.Code == dto.Code, cancellationToken);
        if (duplicate)
        {
            throw new InvalidOperationException($"An account with code '{dto.Code}' already exists for this tenant.");
        }

        if (dto.ParentAccountId.HasValue)
        {
            var parent = await _context.Accounts.FirstOrDefaultAsync(a => a.Id == dto.ParentAccountId.Value, cancellationToken);
            if (parent == null)
            {
                throw new KeyNotFoundException("Parent account not found.");
            }

            // A child must share its parent's account type.
            if (parent.AccountType != dto.AccountType)
            {
                throw new InvalidOperationException("Child account type must match parent account type.");
            }
        }

        // A blank or whitespace currency code falls back to the tenant's base currency.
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

        // Re-read after saving so the result carries the database-assigned Id and PublicId and the
        // parent's name.
        return (await GetAccountByIdAsync(account.Id, cancellationToken))!;
    }

    /// <summary>
    /// Only name, description, category, direct posting and reconcilable are changed; code, type,
    /// level, parent, currency and balances keep their stored values.
    /// </summary>
    public async Task<AccountDto> UpdateAccountAsync(Guid publicId, CreateAccountDto dto, CancellationToken cancellationToken = default)
    {
        var account = await _context.Accounts.FirstOrDefaultAsync(a => a.PublicId == publicId, cancellationToken);
        if (account == null)
        {
            throw new KeyNotFoundException("Account not found.");
        }

        // Blocks a request that changes a system account's code; the code itself is not written
        // back for any account.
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
    /// Flips IsActive. Returns false when no account has the PublicId and true after a successful
    /// toggle.
    /// </summary>
    public async Task<bool> ToggleAccountStatusAsync(Guid publicId, CancellationToken cancellationToken = default)
    {
        var account = await _context.Accounts.FirstOrDefaultAsync(a => a.PublicId == publicId, cancellationToken);
        if (account == null)
        {
            return false;
        }

        // A system account may be switched on but never switched off.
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

    public Task SeedStandardChartOfAccountsAsync(int tenantId, CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// ParentAccountName is null unless ParentAccount was loaded with Include.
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
