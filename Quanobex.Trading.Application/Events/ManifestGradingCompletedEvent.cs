/*
 * Integration event that carries the Id of a manifest whose grading has completed.
 */
using Quanobex.Shared.Kernel.Events;

namespace Quanobex.Trading.Application.Events
{
    public class ManifestGradingCompletedEvent : IIntegrationEvent
    {
        public int ManifestId { get; set; }
    }
}
