/*
 * Returns the next document number as a string for a sequence type, optionally scoped by branch
 * and fiscal year.
 */
using System.Threading;
using System.Threading.Tasks;
using SaaS.Domain.Entities;

namespace SaaS.Application.Interfaces
{
    public interface ISequenceService
    {
        Task<string> GetNextNumberAsync(string sequenceType, int? branchId = null, int? fiscalYear = null, CancellationToken cancellationToken = default);
    }
}
