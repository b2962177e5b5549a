/*
 * Handles one event type; `in` makes T contravariant.
 */
namespace Quanobex.Shared.Kernel.Events;

public interface IIntegrationEventHandler<in T>
{
    Task HandleAsync(T integrationEvent);
}
