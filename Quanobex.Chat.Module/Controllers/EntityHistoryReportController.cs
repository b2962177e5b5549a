/*
 * Serves a paged timeline of entity history from IEntityHistoryReportService, behind
 * authentication and the Chat:EntityHistory:View permission attribute set on the class.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Quanobex.Chat.Application.DTOs;
using Quanobex.Chat.Application.Interfaces;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Kernel.Attributes;

namespace Quanobex.Chat.Module.Controllers
{
    [ApiController]
    [Route("api/chat/reports/entity-history")]
    [Authorize]
    [RequirePermission("Chat:EntityHistory:View")]
    public class EntityHistoryReportController : ControllerBase
    {
        private readonly IEntityHistoryReportService _historyReportService;

        public EntityHistoryReportController(IEntityHistoryReportService historyReportService)
        {
            _historyReportService = historyReportService;
        }

        [HttpGet]
        public async Task<ActionResult<PagedResultDto<HistoryTimelineDto>>> GetHistoryTimeline([FromQuery] HistoryReportFilterDto filter)
        {
            // A null filter is replaced with a fresh HistoryReportFilterDto, so the service always
            // receives an object, carrying the DTO's default values in that case.
            var result = await _historyReportService.GetHistoryTimelineAsync(filter ?? new HistoryReportFilterDto());
            return Ok(result);
        }
    }
}
