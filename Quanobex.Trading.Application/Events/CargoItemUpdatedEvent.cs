/*
 * Integration event that carries a cargo item Id and its new unit price.
 */
using Quanobex.Shared.Kernel.Events;

namespace Quanobex.Trading.Application.Events
{
    public class CargoItemUpdatedEvent : IIntegrationEvent
    {
        public int CargoItemId { get; set; }
        public decimal NewUnitPrice { get; set; }
    }
}
