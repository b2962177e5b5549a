namespace Quanobex.Shared.Kernel.Interfaces;

/// <summary>
/// An entity that belongs to two locations (source and destination).
/// </summary>
public interface IDualLocationEntity
{
    int SourceLocationId { get; set; }
    int DestinationLocationId { get; set; }
}
