using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Storage.Core.Entities;

/// <summary>
/// A download token for one file, valid until ExpireAt; a single-use token is spent after its first use.
/// </summary>
public class FileAccessToken : BaseEntity
{
    public int AppFileId { get; set; }
    public AppFile AppFile { get; set; } = null!;
    public string Token { get; set; } = string.Empty;
    public DateTime ExpireAt { get; set; }
    public bool IsSingleUse { get; set; }
    public int UsageCount { get; set; }
}
