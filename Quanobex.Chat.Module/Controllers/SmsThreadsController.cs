/*
 * Routes SMS thread requests to ISmsMessengerService: listing threads with their messages and
 * members, starting and updating threads, sending, retrying and deleting messages, and archiving
 * and deleting threads. The class carries the Chat:Sms:View permission attribute, and each action
 * that starts, sends, updates, retries or deletes also carries Chat:Sms:Send. Every action
 * forwards the request's cancellation token, which ASP.NET Core signals when the client
 * disconnects.
 */
using Quanobex.Chat.Application.DTOs.Sms;
using Quanobex.Chat.Application.Interfaces;
using Quanobex.Shared.Kernel.Attributes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;


namespace Quanobex.Chat.Module.Controllers
{
    [ApiController]
    [Route("api/chat/sms-threads")]
    [Authorize]
    [RequirePermission("Chat:Sms:View")]
    public class SmsThreadsController : ControllerBase
    {
        private readonly ISmsMessengerService _service;

        public SmsThreadsController(ISmsMessengerService service)
        {
            _service = service;
        }

        [HttpGet]
        public async Task<IActionResult> GetThreads([FromQuery] SmsThreadFilterDto filter, System.Threading.CancellationToken ct)
        {
            var result = await _service.GetPagedThreadsAsync(filter, ct);
            return Ok(result);
        }

        [HttpGet("{threadId}/messages")]
        public async Task<IActionResult> GetMessages(int threadId, [FromQuery] SmsMessageFilterDto filter, System.Threading.CancellationToken ct)
        {
            // The route id overwrites any ThreadId bound from the query, so
            // .../3/messages?ThreadId=8 reads thread 3.
            filter.ThreadId = threadId;
            var result = await _service.GetThreadMessagesAsync(filter, ct);
            return Ok(result);
        }

        [HttpPost]
        [RequirePermission("Chat:Sms:Send")]
        public async Task<IActionResult> StartThread([FromBody] StartSmsThreadDto input, System.Threading.CancellationToken ct)
        {
            // Returns only the thread id, wrapped as { id }; whether the thread was found or newly
            // created is not reported.
            var id = await _service.GetOrCreateThreadAsync(input, ct);
            return Ok(new { id });
        }

        /// <summary>
        /// سوییچ بایگانی یا از بایگانی خارج کردن یک زنجیره پیامکی (Thread)
        /// </summary>
        [HttpPost("{threadId}/archive")]
        public async Task<IActionResult> ToggleArchive(int threadId, System.Threading.CancellationToken ct)
        {
            // Archive toggling carries no Chat:Sms:Send attribute, so only the class-level view
            // permission is declared for it.
            await _service.ToggleArchiveThreadAsync(threadId, ct);
            return Ok(new { message = "وضعیت بایگانی تغییر کرد." });
        }

        [HttpPost("{threadId}/messages")]
        [RequirePermission("Chat:Sms:Send")]
        public async Task<IActionResult> SendMessage(int threadId, [FromBody] Quanobex.Chat.Application.DTOs.Sms.SendSmsRequestDto request, System.Threading.CancellationToken ct)
        {
            // Only the Message field of the body is forwarded; the reply is fixed text about
            // queuing and says nothing of delivery.
            await _service.SendMessageToThreadAsync(threadId, request.Message, ct);
            return Ok(new { message = "پیامک با موفقیت در صف ارسال قرار گرفت." });
        }

        [HttpGet("{threadId}/members")]
        public async Task<IActionResult> GetMembers(int threadId, System.Threading.CancellationToken ct)
        {
            var members = await _service.GetThreadMembersAsync(threadId, ct);
            return Ok(members);
        }

        [HttpPut("{threadId}")]
        [RequirePermission("Chat:Sms:Send")]
        public async Task<IActionResult> UpdateThread(int threadId, [FromBody] Quanobex.Chat.Application.DTOs.Sms.UpdateSmsThreadDto input, System.Threading.CancellationToken ct)
        {
            // The thread id comes from the route and the changes from the body, passed separately
            // rather than merged into the DTO.
            await _service.UpdateThreadAsync(threadId, input, ct);
            return Ok(new { message = "اطلاعات گروه با موفقیت بروزرسانی شد." });
        }

        [HttpPost("messages/{messageId}/retry")]
        [RequirePermission("Chat:Sms:Send")]
        public async Task<IActionResult> RetryMessage(int messageId, System.Threading.CancellationToken ct)
        {
            // Retry and message deletion address a message by its own id, with no thread id in the
            // route.
            await _service.RetryMessageAsync(messageId, ct);
            return Ok(new { message = "تلاش مجدد انجام شد." });
        }

        [HttpDelete("messages/{messageId}")]
        [RequirePermission("Chat:Sms:Send")]
        public async Task<IActionResult> DeleteMessage(int messageId, System.Threading.CancellationToken ct)
        {
            await _service.DeleteMessageAsync(messageId, ct);
            return Ok();
        }

        [HttpDelete("{threadId}")]
        [RequirePermission("Chat:Sms:Send")]
        public async Task<IActionResult> DeleteThread(int threadId, System.Threading.CancellationToken ct)
        {
            // Both delete actions return an empty 200, unlike the other changing actions here,
            // which reply with a message.
            await _service.DeleteThreadAsync(threadId, ct);
            return Ok();
        }
    }
}
