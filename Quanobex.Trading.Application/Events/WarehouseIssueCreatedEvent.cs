/*
 * Integration event that carries the Id of a newly created warehouse issue.
 */
using Quanobex.Shared.Kernel.Events;

namespace Quanobex.Trading.Application.Events
{
    public class WarehouseIssueCreatedEvent : IIntegrationEvent
    {
        public int IssueId { get; set; }
    }
}
