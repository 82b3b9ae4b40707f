using SaaS.Domain.Entities;

namespace SaaS.Application.Interfaces
{
    public interface IExcelStorageSyncService
    {
        /// <summary>
        /// Synchronizes all stored records into an Excel document.
        /// </summary>
        Task<string> SyncAllDataToExcelAsync(string? customPath = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Synchronizes a single entity change into the Excel document.
        /// </summary>
        Task AutoSyncEntityChangeAsync(string entityType, object entity, CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns the default Excel storage path.
        /// </summary>
        string GetDefaultExcelStoragePath();
    }
}
