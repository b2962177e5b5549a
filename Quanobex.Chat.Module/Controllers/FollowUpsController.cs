/*
 * Sets and clears follow-up dates for an entity through IFollowUpService and replies with fixed
 * confirmation messages.
 */
using Quanobex.Chat.Application.DTOs;
using Quanobex.Chat.Application.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;


namespace Quanobex.Chat.Module.Controllers
{
    [ApiController]
    [Route("api/chat/follow-ups")]
    [Authorize]
    public class FollowUpsController : ControllerBase
    {
        private readonly IFollowUpService _followUpService;

        public FollowUpsController(IFollowUpService followUpService)
        {
            _followUpService = followUpService;
        }

        [HttpPost]
        public async Task<IActionResult> SetFollowUp([FromBody] SetFollowUpDto dto)
        {
            // Setting reads a JSON body, while clearing below identifies the entity only by
            // entityType and entityId in the query string.
            await _followUpService.SetFollowUpAsync(dto);
            return Ok(new { message = "پیگیری با موفقیت ثبت شد." });
        }

        [HttpDelete("clear")]
        public async Task<IActionResult> ClearFollowUp([FromQuery] string entityType, [FromQuery] string entityId)
        {
            // The confirmation text is fixed and does not report whether a follow-up existed for
            // that entity.
            await _followUpService.ClearFollowUpAsync(entityType, entityId);
            return Ok(new { message = "تاریخ پیگیری با موفقیت پاک شد." });
        }
    }
}
