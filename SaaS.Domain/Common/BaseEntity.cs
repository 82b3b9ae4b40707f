namespace SaaS.Domain.Common;

/// <summary>
/// Key, public id and creation stamp shared by every entity; the services read these but never set them.
/// </summary>
public abstract class BaseEntity
{
    public int Id { get; set; }
    public Guid PublicId { get; set; } = Guid.NewGuid();
    public string? CreatedBy { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// An entity owned by one tenant; the context filters these sets by the current tenant.
/// </summary>
public abstract class TenantEntity : BaseEntity
{
    public int TenantId { get; set; }
}
