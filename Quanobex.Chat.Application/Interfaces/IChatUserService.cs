/*
 * Supplies the whole user list in lookup form, and it takes no filter or paging values.
 */
using Quanobex.Chat.Application.DTOs;
using Quanobex.Shared.Application.Interfaces;

namespace Quanobex.Chat.Application.Interfaces
{

    public interface IChatUserService
    {
        Task<List<ChatUserLookupDto>> GetAllUsersForLookupAsync();
    }
}
