using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Storage.Core.Entities;

/// <summary>
/// A stored file: where it lies on disk, its public URL under /uploads and the module that owns it.
/// </summary>
public class AppFile : BaseEntity
{
    public string OriginalName { get; set; } = string.Empty;
    public string StoredName { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public long Size { get; set; }
    public string Extension { get; set; } = string.Empty;
    public string PhysicalPath { get; set; } = string.Empty;
    public string PublicUrl { get; set; } = string.Empty;
    public string ModuleName { get; set; } = string.Empty;
    public bool IsArchived { get; set; }
}
