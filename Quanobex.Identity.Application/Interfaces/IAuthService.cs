/*
 * Declares asynchronous login, token refresh and password change; login and refresh return the
 * same LoginResponse type, while password change reports only a bool.
 */
namespace Quanobex.Identity.Application.Interfaces;

public interface IAuthService
{
    Task<Quanobex.Identity.Application.DTOs.LoginResponse> LoginAsync(Quanobex.Identity.Application.DTOs.LoginRequest request);
    Task<Quanobex.Identity.Application.DTOs.LoginResponse> RefreshTokenAsync(Quanobex.Identity.Application.DTOs.RefreshTokenRequest request);
    Task<bool> ChangePasswordAsync(Quanobex.Identity.Application.DTOs.ChangePasswordRequest request);
}
