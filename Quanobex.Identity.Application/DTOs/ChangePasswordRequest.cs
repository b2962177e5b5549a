/*
 * Request body with the current and new password for a change.
 */
namespace Quanobex.Identity.Application.DTOs;

public class ChangePasswordRequest
{
    public string CurrentPassword { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;
}
