/*
 * Holds a machine's licence state: block status, expiry, days left, hardware id, tier and demo
 * flags, and per-tier feature settings.
 */
using SaaS.Domain.Entities.Core;
using SaaS.Domain.Enums;

namespace SaaS.Application.Interfaces;

public class LicenseStatusDto
{
    public bool IsLicensed { get; set; }
    public bool IsBlocked { get; set; }
    /// <summary>
    /// Empty rather than null when no reason is set.
    /// </summary>
    public string BlockReason { get; set; } = string.Empty;
    public DateTime? ExpiryDate { get; set; }
    public int DaysRemaining { get; set; }
    public bool IsLifetime { get; set; }
    public string MachineHardwareId { get; set; } = string.Empty;
    public DateTime LastVerifiedUtc { get; set; }

    /// <summary>
    /// A fresh instance reports the Enterprise tier, SQL storage and Excel sync enabled until a
    /// caller sets other values.
    /// </summary>
    public string LicenseTier { get; set; } = "Enterprise";
    
    // Evaluation Mode specific properties
    public bool HasUsedDemo { get; set; }
    public bool IsDemo { get; set; }
    
    // Tier Restrictions
    public string StorageEngine { get; set; } = "SQL";
    public bool ExcelLiveSyncEnabled { get; set; } = true;
    public string CompanyName { get; set; } = string.Empty;
}
