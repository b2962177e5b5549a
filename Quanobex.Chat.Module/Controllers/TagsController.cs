/*
 * Lists and creates tags and attaches or detaches them on entities through ITagService, behind
 * authentication with no permission attribute on any action.
 */
using Quanobex.Chat.Application.DTOs;
using Quanobex.Chat.Application.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;


namespace Quanobex.Chat.Module.Controllers
{
    [ApiController]
    [Route("api/chat/tags")]
    [Authorize]
    public class TagsController : ControllerBase
    {
        private readonly ITagService _tagService;

        public TagsController(ITagService tagService)
        {
            _tagService = tagService;
        }

        [HttpGet]
        public async Task<IActionResult> GetAllTags()
        {
            var tags = await _tagService.GetAllTagsAsync();
            return Ok(tags);
        }

        [HttpPost]
        public async Task<IActionResult> CreateTag([FromBody] TagDto dto)
        {
            var result = await _tagService.CreateTagAsync(dto);
            // Returns the service's result for the new tag, unlike assign and unassign, which
            // reply with fixed text.
            return Ok(result);
        }

        [HttpPost("assign")]
        public async Task<IActionResult> AssignTag([FromBody] AssignTagDto dto)
        {
            await _tagService.AssignTagAsync(dto);
            return Ok(new { message = "عملیات با موفقیت انجام شد." });
        }

        [HttpDelete("unassign")]
        public async Task<IActionResult> UnassignTag([FromQuery] string entityType, [FromQuery] string entityId, [FromQuery] int tagId)
        {
            // Argument order changes here: the service takes tagId first, then entityType and
            // entityId, while the query lists entityType first; swapping entityType and entityId
            // would still compile, since both are strings.
            await _tagService.UnassignTagAsync(tagId, entityType, entityId);
            return Ok(new { message = "تگ حذف شد." });
        }
    }
}
