/*
 * Returns whatever IIdentityLookupService.GetActiveLocationsAsync yields, unchanged, to any
 * authenticated caller at GET api/identity/lookups/locations. There is no permission check beyond
 * authentication.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Quanobex.Identity.Application.Interfaces;

namespace Quanobex.Identity.Module.Controllers;

[ApiController]
[Route("api/identity/lookups")]
[Authorize]
public class IdentityLookupsController : ControllerBase
{
    private readonly IIdentityLookupService _lookupService;

    public IdentityLookupsController(IIdentityLookupService lookupService)
    {
        _lookupService = lookupService;
    }

    /// <summary>
    /// دریافت لیست سبک و فشرده اقلیم‌های فعال
    /// </summary>
    [HttpGet("locations")]
    public async Task<IActionResult> GetLocations()
    {
        var locations = await _lookupService.GetActiveLocationsAsync();
        return Ok(locations);
    }
}
