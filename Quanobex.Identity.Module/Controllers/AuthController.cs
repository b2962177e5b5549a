/*
 * Exposes login, token refresh and password change as POST endpoints under api/auth. Each endpoint
 * forwards its request body to the injected IAuthService and turns that service's exceptions into
 * HTTP results. Only change-password requires an authenticated caller; login and refresh-token are
 * open. Each action maps one specific exception type to 401 and sends everything else to a
 * fallback status.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Quanobex.Identity.Application.DTOs;
using Quanobex.Identity.Application.Interfaces;

namespace Quanobex.Identity.Module.Controllers;

[ApiController]
[Route("api/auth")]
public class AuthController : ControllerBase
{
    private readonly IAuthService _authService;

    public AuthController(IAuthService authService)
    {
        _authService = authService;
    }

    [HttpPost("login")]

    public async Task<IActionResult> Login([FromBody] LoginRequest request)
    {
        // An UnauthorizedAccessException becomes 401 with a fixed message that is the same
        // whatever the cause. Every other exception becomes 500 without any details.
        try
        {
            var response = await _authService.LoginAsync(request);
            return Ok(response);
        }
        catch (UnauthorizedAccessException)
        {
            return Unauthorized(new { Message = "نام کاربری یا رمز عبور اشتباه است." });
        }
        catch (Exception)
        {
            return StatusCode(500, new { Message = "خطای داخلی سرور" });
        }
    }

    [HttpPost("refresh-token")]

    public async Task<IActionResult> RefreshToken([FromBody] RefreshTokenRequest request)
    {
        // The SecurityTokenException's own message is returned with 401, while any other failure
        // gives 500 with a fixed message.
        try
        {
            var response = await _authService.RefreshTokenAsync(request);
            return Ok(response);
        }
        catch (Microsoft.IdentityModel.Tokens.SecurityTokenException ex)
        {
            return Unauthorized(new { ex.Message });
        }
        catch (Exception)
        {
            return StatusCode(500, new { Message = "خطای داخلی" });
        }
    }

    [HttpPost("change-password")]
    [Authorize]
    public async Task<IActionResult> ChangePassword([FromBody] ChangePasswordRequest request)
    {
        // Unlike the other actions, an unexpected exception here gives 400 carrying the
        // exception's message rather than 500.
        try
        {
            await _authService.ChangePasswordAsync(request);
            return Ok(new { Message = "رمز عبور با موفقیت تغییر یافت. لطفاً مجدداً وارد شوید." });
        }
        catch (UnauthorizedAccessException ex)
        {
            return Unauthorized(new { ex.Message });
        }
        catch (Exception ex)
        {
            return BadRequest(new { ex.Message });
        }
    }
}
