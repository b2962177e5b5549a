/*
 * Checks a username and password, and returns a validity flag together with a message.
 */
namespace Quanobex.Identity.Application.Interfaces;

public interface ILegacyAuthService
{
    Task<(bool IsValid, string Message)> ValidateUserAsync(string username, string password);
}
