namespace Quanobex.Shared.Kernel.Interfaces;

/// <summary>
/// An entity kept per location; filtered by the current user's active locations.
/// </summary>
public interface IMultiLocationEntity
{
    int LocationId { get; set; }
}
