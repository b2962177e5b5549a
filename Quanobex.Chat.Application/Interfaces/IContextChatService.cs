/*
 * Runs chat keyed by an entity type and id: fetching messages, marking them read, toggling
 * archive, reading archived history and recording action messages.
 */
using Quanobex.Chat.Application.DTOs;
using Quanobex.Shared.Application.Interfaces;


namespace Quanobex.Chat.Application.Interfaces
{
    

    public interface IContextChatService
    {
        Task<object> GetContextMessagesAsync(EntityContextDto dto);
        Task MarkAsReadAsync(EntityContextDto dto);
        /// <summary>
        /// Returns integer ids, although entity ids come in as strings.
        /// </summary>
        Task<IEnumerable<int>> GetUnreadEntityIdsAsync(EntityTypeFilterDto dto);
        Task ToggleArchiveAsync(EntityContextDto dto);
        Task<object> GetArchivedMessagesAsync(EntityContextDto dto);
        Task AddUserActionMessageAsync(EntityContextDto dto, string actionDescription);
    }
}
