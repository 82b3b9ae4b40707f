/*
 * Declares the chart-of-accounts operations: reading accounts as a hierarchy or as a filtered flat
 * list, looking them up by internal id or public Guid, creating, updating and toggling them, and
 * seeding a standard chart for a tenant.
 */
using SaaS.Application.DTOs;
using SaaS.Domain.Enums;

namespace SaaS.Application.Interfaces
{
    public interface IAccountingService
    {
        Task<List<AccountDto>> GetChartOfAccountsHierarchyAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Type and category are optional and default to null. onlyActive defaults to true unless
        /// the caller passes false.
        /// </summary>
        Task<List<AccountDto>> GetFlatAccountsAsync(AccountType? type = null, AccountCategory? category = null, bool onlyActive = true, CancellationToken cancellationToken = default);
        Task<AccountDto> GetAccountByIdAsync(int id, CancellationToken cancellationToken = default);
        Task<AccountDto> GetAccountByPublicIdAsync(Guid publicId, CancellationToken cancellationToken = default);
        Task<AccountDto> CreateAccountAsync(CreateAccountDto dto, CancellationToken cancellationToken = default);
        Task<AccountDto> UpdateAccountAsync(Guid publicId, CreateAccountDto dto, CancellationToken cancellationToken = default);
        Task<bool> ToggleAccountStatusAsync(Guid publicId, CancellationToken cancellationToken = default);
        Task SeedStandardChartOfAccountsAsync(int tenantId, CancellationToken cancellationToken = default);
    }
}
