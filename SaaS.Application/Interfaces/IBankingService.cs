/*
 * Declares banking and cash operations: listing bank and cash accounts, optionally for one branch,
 * creating them, moving funds between them, and reconciling a statement. The last two report their
 * outcome as a bool.
 */
using SaaS.Application.DTOs;

namespace SaaS.Application.Interfaces
{
    public interface IBankingService
    {
        Task<List<BankCashAccountDto>> GetAccountsAsync(int? branchId = null, CancellationToken cancellationToken = default);
        Task<BankCashAccountDto> CreateAccountAsync(CreateBankCashAccountDto dto, CancellationToken cancellationToken = default);
        Task<bool> TransferFundsAsync(BankTransferDto dto, CancellationToken cancellationToken = default);
        Task<bool> ReconcileStatementAsync(BankReconciliationDto dto, CancellationToken cancellationToken = default);
    }
}
