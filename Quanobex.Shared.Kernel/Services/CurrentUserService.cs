using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace Quanobex.Shared.Kernel.Services;

/// <summary>
/// Reads the current user from the raw JWT claims of the request (inbound claim mapping is off).
/// </summary>
public class CurrentUserService(IHttpContextAccessor httpContextAccessor) : ICurrentUserService
{
    private ClaimsPrincipal? User => httpContextAccessor.HttpContext?.User;

    public string? UserId => User?.FindFirst("nameid")?.Value;
    public string? Username => User?.FindFirst("unique_name")?.Value;
    public string? DisplayName => User?.FindFirst("display_name")?.Value;

    public IEnumerable<string> Permissions =>
        User?.FindAll("permission").Select(c => c.Value).ToList() ?? new List<string>();

    public List<int> ActiveLocationIds =>
        User?.FindAll("location").Select(c => int.TryParse(c.Value, out var id) ? (int?)id : null)
            .Where(id => id.HasValue).Select(id => id!.Value).ToList() ?? new List<int>();
}
