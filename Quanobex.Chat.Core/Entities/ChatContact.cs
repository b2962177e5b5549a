using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Chat.Core.Entities;

public class ChatContact : BaseEntity
{
    public string FullName { get; set; } = string.Empty;
    public int ExternalPersonId { get; set; }
    public int LegacyId { get; set; }
    public string? Mobile { get; set; }
    public string? NationalCode { get; set; }
    /// <summary>
    /// Comma-separated role names in one string; empty when none are set.
    /// </summary>
    public string Roles { get; set; } = string.Empty; // e.g., "Customer,Distributor"

    // Connections to multiple sources (e.g., Legacy source, CRM source)
    public ICollection<ChatContactSource> Sources { get; set; } = new List<ChatContactSource>();
}
