namespace Quanobex.Shared.Kernel.Domain;

/// <summary>
/// Base of every stored entity. CreatedAt, CreatedBy and LastModifiedAt are filled by the
/// AuditableEntityInterceptor; a Remove of an entity is saved as IsDeleted = true.
/// </summary>
public abstract class BaseEntity : ISoftDelete
{
    public int Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? LastModifiedAt { get; set; }
    public bool IsDeleted { get; set; }
}
