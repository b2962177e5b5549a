/*
 * Routes entity-context chat requests to IContextChatService: history, archived history, read
 * marking, unread entity ids and archive toggling. Every action binds its input from the query
 * string, including the POSTs, and returns either the service result, an empty 200 or a fixed
 * message, with no error mapping of its own.
 */
using Quanobex.Chat.Application.DTOs;
using Quanobex.Chat.Application.Interfaces;
using Quanobex.Shared.Kernel.Attributes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;


namespace Quanobex.Chat.Module.Controllers
{
    [ApiController]
    [Route("api/chat/contexts")]
    [Authorize]
    public class ContextChatController : ControllerBase
    {
        private readonly IContextChatService _contextChatService;

        public ContextChatController(IContextChatService contextChatService)
        {
            _contextChatService = contextChatService;
        }

        [HttpGet("messages")]
        public async Task<IActionResult> GetHistory([FromQuery] EntityContextDto dto)
        {
            var result = await _contextChatService.GetContextMessagesAsync(dto);
            return Ok(result);
        }

        [HttpPost("read")]
        public async Task<IActionResult> MarkAsRead([FromQuery] EntityContextDto dto)
        {
            await _contextChatService.MarkAsReadAsync(dto);
            return Ok();
        }

        [HttpGet("unread-ids")]
        public async Task<IActionResult> GetUnreadIds([FromQuery] EntityTypeFilterDto dto)
        {
            // Takes the narrower EntityTypeFilterDto rather than a full entity context and returns
            // whatever id list the service produces.
            var result = await _contextChatService.GetUnreadEntityIdsAsync(dto);
            return Ok(result);
        }

        /// <summary>
        /// سوییچ بایگانی یا از بایگانی خارج کردن یک کانتکست
        /// </summary>
        [HttpPost("archive")]
        [RequirePermission("Chat:Archive")]
        public async Task<IActionResult> ToggleArchive([FromQuery] EntityContextDto dto)
        {
            // Only this action carries the Chat:Archive permission attribute; the reply text is
            // fixed and does not say which state the context ended in.
            await _contextChatService.ToggleArchiveAsync(dto);
            return Ok(new { message = "وضعیت بایگانی کانتکست تغییر کرد." });
        }

        [HttpGet("archived-messages")]
        public async Task<IActionResult> GetArchivedHistory([FromQuery] EntityContextDto dto)
        {
            var result = await _contextChatService.GetArchivedMessagesAsync(dto);
            return Ok(result);
        }
    }
}
