/*
 * Declares user registration, paged listing with the user filter, distinct display name and
 * username lists, and reading and updating the location ids linked to a user.
 */
using Quanobex.Identity.Application.DTOs;
using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Identity.Application.Interfaces;

public interface IUserService
{
    // Метод реєстрації
    Task<bool> RegisterNewUserAsync(RegisterRequest request);

    // Допоміжні методи для зручності адміністрування
    Task<PagedResultDto<UserDto>> GetAllUsersAsync(UserFilterDto filter);
    Task<List<string>> GetDistinctDisplayNamesAsync();
    Task<List<string>> GetDistinctUsernamesAsync();
    /// <summary>
    /// Returns the ids in the same list-of-int form that UpdateUserLocationsAsync accepts.
    /// </summary>
    Task<List<int>> GetUserLocationIdsAsync(int userId);
    Task UpdateUserLocationsAsync(int userId, List<int> locationIds);
}
