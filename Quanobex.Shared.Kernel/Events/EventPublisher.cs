using Microsoft.Extensions.DependencyInjection;

namespace Quanobex.Shared.Kernel.Events;

/// <summary>
/// Hands the event to every registered IIntegrationEventHandler&lt;T&gt;, one after another, in the
/// publisher's scope. A handler's exception reaches the publisher.
/// </summary>
public class EventPublisher(IServiceProvider serviceProvider) : IEventPublisher
{
    public async Task PublishAsync<T>(T integrationEvent)
    {
        foreach (var handler in serviceProvider.GetServices<IIntegrationEventHandler<T>>())
        {
            await handler.HandleAsync(integrationEvent);
        }
    }
}
