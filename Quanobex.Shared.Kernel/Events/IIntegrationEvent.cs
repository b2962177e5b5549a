namespace Quanobex.Shared.Kernel.Events;

/// <summary>
/// Marker for events passed between modules through IEventPublisher.
/// </summary>
public interface IIntegrationEvent
{
}
