/*
 * Saves a message and returns its routing data, and builds an entity snapshot message whose result
 * can be null.
 */
using Quanobex.Chat.Application.DTOs;
using Quanobex.Shared.Application.Interfaces;


namespace Quanobex.Chat.Application.Interfaces
{
    public interface IMessageCommandService
    {
        Task<SendMessageResultDto> SaveMessageAsync(SendMessageDto input);
        Task<ChatMessageDto?> TryCreateSnapshotAsync(EntityContextDto dto);
    }
}
