/*
 * Contract for handing an event to its registered handlers.
 */
namespace Quanobex.Shared.Kernel.Events;

public interface IEventPublisher
{
    Task PublishAsync<T>(T integrationEvent);
}
