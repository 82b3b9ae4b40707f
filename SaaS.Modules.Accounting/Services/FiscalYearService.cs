/*
 * Creates fiscal years with their monthly periods, reads them back, and changes period and year
 * status through the database context, returning entities directly rather than DTOs. Creating a
 * year saves it first so its Id exists, then adds the periods and saves again before auditing.
 * Status changes stamp the tenant context's user name and the UTC time. The current year is found
 * using the server's local date.
 */
using Microsoft.EntityFrameworkCore;
using SaaS.Application.Interfaces;
using SaaS.Domain.Entities;
using SaaS.Domain.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SaaS.Modules.Accounting.Services;

public class FiscalYearService : IFiscalYearService
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantContext _tenantContext;
    private readonly IAuditService _auditService;

    public FiscalYearService(IApplicationDbContext context, ITenantContext tenantContext, IAuditService auditService)
    {
        _context = context;
        _tenantContext = tenantContext;
        _auditService = auditService;
    }

    /// <summary>
    /// Newest year first; the filtered Include loads each year's periods ordered by PeriodNumber.
    /// </summary>
    public async Task<List<FiscalYear>> GetFiscalYearsAsync(CancellationToken cancellationToken = default)
    {
        return await _context.FiscalYears
            .Include(f => f.Periods.OrderBy(p => p.PeriodNumber))
            .OrderByDescending(f => f.StartDate)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the open year whose inclusive date range contains today's local date, or null when
    /// none does or the matching year is closed.
    /// </summary>
    public async Task<FiscalYear?> GetCurrentFiscalYearAsync(CancellationToken cancellationToken = default)
    {
        var today = DateTime.Now.Date;
        return await _context.FiscalYears
            .Include(f => f.Periods.OrderBy(p => p.PeriodNumber))
            .FirstOrDefaultAsync(f => f.StartDate <= today && f.EndDate >= today && !f.IsClosed, cancellationToken);
    }

    /// <summary>
    /// Matches on the period's inclusive range only, so periods of closed years and non-Open
    /// periods are returned too; checking Status or FiscalYear.IsClosed is left to the caller.
    /// </summary>
    public async Task<FiscalPeriod?> GetPeriodForDateAsync(DateTime date, CancellationToken cancellationToken = default)
    {
        return await _context.FiscalPeriods
            .Include(p => p.FiscalYear)
            .FirstOrDefaultAsync(p => p.StartDate <= date && p.EndDate >= date, cancellationToken);
    }

    /// <summary>
    /// The code takes the start year, so a year starting 1 Jul 2024 gets FY2024. The first save
    /// assigns fiscalYear.Id, which each period's FiscalYearId needs.
    /// </summary>
    public async Task<FiscalYear> CreateFiscalYearAsync(string name, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default)
    {
        var code = $"FY{startDate.Year}";
        var fiscalYear = new FiscalYear
        {
            TenantId = _tenantContext.TenantId,
            Code = code,
            Name = name,
            StartDate = startDate,
            EndDate = endDate,
            IsClosed = false,
            IsLocked = false
        };

        _context.FiscalYears.Add(fiscalYear);
        await _context.SaveChangesAsync(cancellationToken);

        // Generate monthly periods
        var currentMonthStart = startDate;
        // Adds one period a month until the year is covered. Example: a start of 1 Jan 2024 gives
        // periods ending 31 Jan, 29 Feb and so on; the last period is clamped to endDate.
        for (int i = 1; currentMonthStart <= endDate; i++)
        {
            // Periods keep the start day: a year starting 15 Apr gives 15 Apr to 14 May, then 15
            // May to 14 Jun, and so on. The name uses the current culture's abbreviated month,
            // such as "Apr 2024".
            var periodEnd = currentMonthStart.AddMonths(1).AddDays(-1);
            if (periodEnd > endDate) periodEnd = endDate;

            var period = new FiscalPeriod
            {
                TenantId = _tenantContext.TenantId,
                FiscalYearId = fiscalYear.Id,
                PeriodNumber = i,
                Name = $"{currentMonthStart:MMM} {currentMonthStart.Year}",
                StartDate = currentMonthStart,
                EndDate = periodEnd,
                Status = PeriodStatus.Open
            };

            _context.FiscalPeriods.Add(period);
            // Advancing from the start rather than from periodEnd keeps consecutive periods
            // adjacent with no gap.
            currentMonthStart = currentMonthStart.AddMonths(1);
        }

        await _context.SaveChangesAsync(cancellationToken);

        await _auditService.LogAuditAsync(
            AuditAction.Create,
            "FiscalYear",
            fiscalYear.PublicId,
            fiscalYear.Code,
            null,
            new { fiscalYear.Name, fiscalYear.StartDate, fiscalYear.EndDate },
            "Created new fiscal year",
            cancellationToken);

        return fiscalYear;
    }

    /// <summary>
    /// Sets whatever status is passed, reopening included, and stamps LockedAtUtc and LockedBy in
    /// every case. Returns false for an unknown id. The audit uses the PeriodClose action with no
    /// public id, and it records the reason when given, otherwise a message naming the status.
    /// </summary>
    public async Task<bool> LockPeriodAsync(int periodId, PeriodStatus status, string? reason, CancellationToken cancellationToken = default)
    {
        var period = await _context.FiscalPeriods.FirstOrDefaultAsync(p => p.Id == periodId, cancellationToken);
        if (period == null) return false;

        period.Status = status;
        period.LockReason = reason;
        period.LockedAtUtc = DateTime.UtcNow;
        period.LockedBy = _tenantContext.UserName;

        await _context.SaveChangesAsync(cancellationToken);

        await _auditService.LogAuditAsync(
            AuditAction.PeriodClose,
            "FiscalPeriod",
            null,
            period.Name,
            null,
            new { Status = status.ToString() },
            reason ?? $"Updated period status to {status}",
            cancellationToken);

        return true;
    }

    /// <summary>
    /// Returns false for an unknown or already closed year, so a repeat call changes nothing. Every
    /// period is set to Closed whatever its prior status, keeping any LockReason, and the year is
    /// stamped closed. All of it is saved together before the audit entry.
    /// </summary>
    public async Task<bool> CloseFiscalYearAsync(int fiscalYearId, int retainedEarningsAccountId, CancellationToken cancellationToken = default)
    {
        var fiscalYear = await _context.FiscalYears
            .Include(f => f.Periods)
            .FirstOrDefaultAsync(f => f.Id == fiscalYearId, cancellationToken);

        if (fiscalYear == null || fiscalYear.IsClosed) return false;

        // Lock all periods
        foreach (var period in fiscalYear.Periods)
        {
            period.Status = PeriodStatus.Closed;
            period.LockedAtUtc = DateTime.UtcNow;
            period.LockedBy = _tenantContext.UserName;
        }

        fiscalYear.IsClosed = true;
        fiscalYear.ClosedAtUtc = DateTime.UtcNow;
        fiscalYear.ClosedBy = _tenantContext.UserName;

        await _context.SaveChangesAsync(cancellationToken);

        await _auditService.LogAuditAsync(
            AuditAction.PeriodClose,
            "FiscalYear",
            fiscalYear.PublicId,
            fiscalYear.Code,
            null,
            null,
            "Closed fiscal year and locked all accounting periods",
            cancellationToken);

        return true;
    }
}
