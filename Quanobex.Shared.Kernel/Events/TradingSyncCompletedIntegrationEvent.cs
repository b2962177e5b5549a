/*
 * Event whose only data is the OnlyEdited flag.
 */
namespace Quanobex.Shared.Kernel.Events;

public class TradingSyncCompletedIntegrationEvent : IIntegrationEvent
{
    public bool OnlyEdited { get; set; }
}
