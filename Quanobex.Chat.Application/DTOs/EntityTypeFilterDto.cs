/*
 * Binds an optional entityType query-string value, used for filtering by entity type.
 */
using Microsoft.AspNetCore.Mvc;
using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Chat.Application.DTOs
{
    public class EntityTypeFilterDto
    {
        [FromQuery(Name = "entityType")]
        public string? EntityType { get; set; }
    }
}
