using Microsoft.AspNetCore.Mvc;
using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Chat.Application.DTOs
{

    public class EntityContextDto : BaseFilterDto
    {
        /// <summary>
        /// Bound from the query string names entityType and entityId; renaming these properties
        /// leaves the binding unchanged.
        /// </summary>
        [FromQuery(Name = "entityType")]
        public string? EntityType { get; set; }  // مثلاً: PaymentLeg, Invoice

        [FromQuery(Name = "entityId")]
        public string? EntityId { get; set; }    // مثلاً: شماره فاکتور یا GUID ردیف سند
    }
}
