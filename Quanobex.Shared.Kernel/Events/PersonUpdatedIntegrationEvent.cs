/*
 * Snapshot of a person after a change. It carries both local and legacy ids, so a handler can
 * match either side.
 */
namespace Quanobex.Shared.Kernel.Events;

public class PersonUpdatedIntegrationEvent : IIntegrationEvent
{
    public int PersonId { get; set; }
    public int LegacyId { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string? Mobile { get; set; }
    public string? NationalCode { get; set; }
    /// <summary>
    /// Comma-joined role names, e.g. "Customer,Shipper".
    /// </summary>
    public string Roles { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to an empty list.
    /// </summary>
    public List<SourceDto> Sources { get; set; } = new();

    /// <summary>
    /// Pairs a local source id with its legacy id and title.
    /// </summary>
    public class SourceDto
    {
        public int SourceId { get; set; }
        public int LegacyId { get; set; }
        public string Title { get; set; } = string.Empty;
    }
}
