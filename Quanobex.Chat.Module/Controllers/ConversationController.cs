/*
 * Routes direct and group conversation requests to IConversationChatService: the inbox, finding or
 * starting private chats, creating groups, listing and changing group members, reading messages,
 * and read and archive state. Route ids are copied onto the bound filter objects before the
 * service call. Member listing, member changes and message reads turn an
 * UnauthorizedAccessException from the service into a 403 carrying its message; the remaining
 * actions leave exceptions to the framework.
 */
using Quanobex.Chat.Application.DTOs;
using Quanobex.Chat.Application.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;


namespace Quanobex.Chat.Module.Controllers
{
    [ApiController]
    [Route("api/chat/conversations")]
    [Authorize]
    public class ConversationController : ControllerBase
    {
        private readonly IConversationChatService _conversationService;

        public ConversationController(IConversationChatService conversationService)
        {
            _conversationService = conversationService;
        }

        [HttpGet("inbox")]
        public async Task<IActionResult> GetMyInbox([FromQuery] InboxFilterDto filter)
        {
            var result = await _conversationService.GetUserInboxAsync(filter);
            return Ok(result);
        }

        [HttpGet("private/exists/{targetUserId}")]
        public async Task<IActionResult> CheckExistingPrivateChat([FromRoute] string targetUserId)
        {
            var conversationId = await _conversationService.CheckExistingPrivateChatAsync(targetUserId);
            // A missing chat arrives as null and is sent as 0, so a response with conversationId 0
            // means no private chat was found.
            return Ok(new { conversationId = conversationId ?? 0 });
        }

        [HttpPost("private")]
        public async Task<IActionResult> StartPrivateChat([FromBody] StartPrivateChatDto dto)
        {
            // The id is returned without the null-to-zero mapping used by the exists check.
            var conversationId = await _conversationService.GetOrCreatePrivateConversationAsync(dto);
            return Ok(new { conversationId });
        }

        [HttpPost("group")]
        public async Task<IActionResult> CreateGroup([FromBody] CreateGroupDto dto)
        {
            var conversationId = await _conversationService.CreateGroupConversationAsync(dto);
            return Ok(new { conversationId });
        }

        [HttpGet("{conversationId}/members")]
        public async Task<IActionResult> GetGroupMembers([FromRoute] int conversationId, [FromQuery] GroupMemberFilterDto filter)
        {
            try
            {
                // The route id overwrites any ConversationId given in the query, so GET
                // .../7/members?ConversationId=9 lists members of conversation 7.
                filter.ConversationId = conversationId;
                var result = await _conversationService.GetGroupMembersAsync(filter);
                return Ok(result);
            }
            catch (UnauthorizedAccessException ex)
            {
                // Only access denial is mapped here; the exception's message is returned to the
                // client as is.
                return StatusCode(403, new { message = ex.Message });
            }
        }

        [HttpPost("{conversationId}/members/{memberId}")]
        public async Task<IActionResult> AddMember([FromRoute] GroupMemberActionDto dto)
        {
            try
            {
                // The DTO is bound from the route, its values taken from the conversationId and
                // memberId segments by name; no request body is read.
                await _conversationService.AddMemberToGroupAsync(dto);
                return Ok();
            }
            catch (UnauthorizedAccessException ex)
            {
                return StatusCode(403, new { message = ex.Message });
            }
        }

        [HttpDelete("{conversationId}/members/{memberId}")]
        public async Task<IActionResult> RemoveMember([FromRoute] GroupMemberActionDto dto)
        {
            try
            {
                // Mirrors AddMember on the same route with DELETE, including the same 403 mapping.
                await _conversationService.RemoveMemberFromGroupAsync(dto);
                return Ok();
            }
            catch (UnauthorizedAccessException ex)
            {
                return StatusCode(403, new { message = ex.Message });
            }
        }

        [HttpGet("{conversationId}/messages")]
        public async Task<IActionResult> GetConversationMessages([FromRoute] int conversationId, [FromQuery] MessageFilterDto filter)
        {
            try
            {
                // As with members, the route id replaces any ConversationId from the query before
                // the service sees the filter.
                filter.ConversationId = conversationId;
                var result = await _conversationService.GetConversationMessagesAsync(filter);
                return Ok(result);
            }
            catch (UnauthorizedAccessException ex)
            {
                return StatusCode(403, new { message = ex.Message });
            }
        }

        [HttpPost("{conversationId}/read")]
        public async Task<IActionResult> MarkConversationAsRead([FromRoute] int conversationId)
        {
            // No try here, so an UnauthorizedAccessException from the service is not turned into a
            // 403 by this controller.
            await _conversationService.MarkConversationAsReadAsync(conversationId);
            return Ok();
        }

        /// <summary>
        /// بایگانی/خروج از بایگانی کردن یک مکالمه مستقیم یا گروهی
        /// </summary>
        [HttpPost("{conversationId}/archive")]
        public async Task<IActionResult> ToggleArchiveConversation([FromRoute] int conversationId)
        {
            // The reply is the same whichever state results; as with read marking, no 403 mapping
            // is done here.
            await _conversationService.ToggleArchiveConversationAsync(conversationId);
            return Ok(new { message = "وضعیت بایگانی مکالمه تغییر کرد." });
        }
    }
}
