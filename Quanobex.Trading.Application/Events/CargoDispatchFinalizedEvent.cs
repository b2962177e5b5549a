/*
 * Integration event that carries the finalized dispatch Id and its customer Id.
 */
using Quanobex.Shared.Kernel.Events;

namespace Quanobex.Trading.Application.Events
{
    public class CargoDispatchFinalizedEvent : IIntegrationEvent
    {
        public int DispatchId { get; set; }
        public int CustomerId { get; set; }
    }
}
