/*
 * Provides create, read, update and delete over locations at api/identity/locations by delegating
 * to ILocationService. Reading the caller's own locations needs only authentication. Listing all
 * locations, creating, updating and deleting also require the Identity:Locations:Manage permission
 * through RequirePermission. The write actions return an empty 200 on success and turn any
 * exception into 400 with its message under an Error property.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Quanobex.Identity.Application.DTOs;
using Quanobex.Identity.Application.Interfaces;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Kernel.Attributes;
using Quanobex.Shared.Kernel.Services;

namespace Quanobex.Identity.Module.Controllers;

[ApiController]
[Route("api/identity/locations")]
[Authorize]
public class LocationsController : ControllerBase
{
    private readonly ILocationService _locationService;
    private readonly ICurrentUserService _currentUser;

    public LocationsController(ILocationService locationService, ICurrentUserService currentUser)
    {
        _locationService = locationService;
        _currentUser = currentUser;
    }

    /// <summary>
    /// دریافت لیست اقلیم‌های مجاز کاربر جاری
    /// </summary>
    [HttpGet("my-locations")]
    public async Task<IActionResult> GetMyLocations()
    {
        // When the current user has no UserId, the string "0" is parsed, so the service is asked
        // for user 0. A UserId that is not an integer makes int.Parse throw before the service is
        // called.
        var userId = int.Parse(_currentUser.UserId ?? "0");
        var locations = await _locationService.GetMyLocationsAsync(userId);
        return Ok(locations);
    }

    [HttpGet]
    [RequirePermission("Identity:Locations:Manage")]
    public async Task<IActionResult> GetAll([FromQuery] Shared.Application.DTOs.BaseFilterDto filter)
    {
        // The filter is bound from the query string and passed through untouched, so any paging or
        // filtering is left to the service.
        var locations = await _locationService.GetAllAsync(filter);
        return Ok(locations);
    }

    [HttpPost]
    [RequirePermission("Identity:Locations:Manage")]
    public async Task<IActionResult> Create([FromBody] LocationDto dto)
    {
        try
        {
            await _locationService.CreateAsync(dto);
            return Ok();
        }
        catch (Exception ex)
        {
            return BadRequest(new { Error = ex.Message });
        }
    }

    [HttpPut("{id}")]
    [RequirePermission("Identity:Locations:Manage")]
    public async Task<IActionResult> Update(int id, [FromBody] LocationDto dto)
    {
        try
        {
            // The route id is passed alongside the body, and how the two are reconciled is up to
            // the service.
            await _locationService.UpdateAsync(id, dto);
            return Ok();
        }
        catch (Exception ex)
        {
            return BadRequest(new { Error = ex.Message });
        }
    }

    [HttpDelete("{id}")]
    [RequirePermission("Identity:Locations:Manage")]
    public async Task<IActionResult> Delete(int id)
    {
        try
        {
            await _locationService.DeleteAsync(id);
            return Ok();
        }
        catch (Exception ex)
        {
            return BadRequest(new { Error = ex.Message });
        }
    }
}
