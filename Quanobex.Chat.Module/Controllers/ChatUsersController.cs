using Quanobex.Chat.Application.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;



namespace Quanobex.Chat.Module.Controllers
{
    /// <summary>
    /// Open to any authenticated user; no permission attribute narrows it further.
    /// </summary>
    [ApiController]
    [Route("api/chat/users")]
    [Authorize] // حتما احراز هویت اجباری باشد، چون لیست کاربران حساس است
    public class ChatUsersController : ControllerBase
    {
        private readonly IChatUserService _chatUserService;

        public ChatUsersController(IChatUserService chatUserService)
        {
            _chatUserService = chatUserService;
        }

        /// <summary>
        /// دریافت لیست سبک تمام کاربران جهت استفاده در کد کمکی و جستجضات خودکار
        /// </summary>
        [HttpGet("lookup")]
        public async Task<IActionResult> GetAllUsersLookup()
        {
            // Takes no paging or filter arguments, so the whole lookup list comes back in one
            // response.
            var result = await _chatUserService.GetAllUsersForLookupAsync();
            return Ok(result);
        }
    }
}
