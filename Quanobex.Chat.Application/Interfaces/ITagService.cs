/*
 * Lists and creates tags, and attaches a tag to an entity or removes it, where the entity is named
 * by a type and an id string.
 */
using Quanobex.Chat.Application.DTOs;
using Quanobex.Shared.Application.Interfaces;

namespace Quanobex.Chat.Application.Interfaces
{
    public interface ITagService
    {
        Task<List<TagDto>> GetAllTagsAsync();
        Task<TagDto> CreateTagAsync(TagDto dto);
        Task AssignTagAsync(AssignTagDto dto);
        Task UnassignTagAsync(int tagId, string type, string id);
    }
}
