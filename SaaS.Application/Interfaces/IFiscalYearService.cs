/*
 * Declares fiscal calendar operations: listing years, finding the current year and the period that
 * holds a given date, creating a year from a name and a date range, changing a period's status
 * with an optional reason, and closing a year against a chosen account.
 */
using SaaS.Domain.Entities;
using SaaS.Domain.Enums;

namespace SaaS.Application.Interfaces
{
    public interface IFiscalYearService
    {
        Task<List<FiscalYear>> GetFiscalYearsAsync(CancellationToken cancellationToken = default);
        Task<FiscalYear?> GetCurrentFiscalYearAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// The return type is nullable, so callers must handle a date that has no matching period.
        /// </summary>
        Task<FiscalPeriod?> GetPeriodForDateAsync(DateTime date, CancellationToken cancellationToken = default);
        Task<FiscalYear> CreateFiscalYearAsync(string name, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default);
        Task<bool> LockPeriodAsync(int periodId, PeriodStatus status, string? reason, CancellationToken cancellationToken = default);
        Task<bool> CloseFiscalYearAsync(int fiscalYearId, int retainedEarningsAccountId, CancellationToken cancellationToken = default);
    }
}
