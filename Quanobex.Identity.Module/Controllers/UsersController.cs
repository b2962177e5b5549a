/*
 * Handles user administration at api/identity/users through IUserService. It registers users,
 * pages through them with a filter, lists distinct display names and usernames for lookups, and
 * reads or replaces a user's allowed location ids. The class-level attributes require an
 * authenticated caller holding Identity:Register for every action. Only Register catches
 * exceptions, returning 400 with the message, while the other actions let failures propagate.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Quanobex.Identity.Application.DTOs;
using Quanobex.Identity.Application.Interfaces;
using Quanobex.Shared.Kernel.Attributes;

using Quanobex.Shared.Application.DTOs;
namespace Quanobex.Identity.Module.Controllers;

[ApiController]
[Route("api/identity/users")]
[Authorize]
[RequirePermission("Identity:Register")]
public class UsersController : ControllerBase
{
    private readonly IUserService _userService;

    public UsersController(IUserService userService)
    {
        _userService = userService;
    }

    [HttpPost]
    public async Task<IActionResult> Register([FromBody] RegisterRequest request)
    {
        try
        {
            await _userService.RegisterNewUserAsync(request);
            return Ok(new { Message = "ثبت نام با موفقیت انجام شد." });
        }
        catch (Exception ex)
        {
            return BadRequest(new { ex.Message });
        }
    }

    [HttpGet]
    public async Task<ActionResult<PagedResultDto<UserDto>>> GetAll([FromQuery] UserFilterDto filter)
    {
        // Guards against a null filter so that the service never receives null.
        if (filter == null) filter = new UserFilterDto();
        var result = await _userService.GetAllUsersAsync(filter);
        return Ok(result);
    }

    [HttpGet("lookup/display-names")]
    public async Task<IActionResult> GetDistinctDisplayNames()
    {
        var displayNames = await _userService.GetDistinctDisplayNamesAsync();
        return Ok(displayNames);
    }

    [HttpGet("lookup/usernames")]
    public async Task<IActionResult> GetDistinctUsernames()
    {
        var usernames = await _userService.GetDistinctUsernamesAsync();
        return Ok(usernames);
    }

    [HttpGet("{id}/locations")]
    public async Task<IActionResult> GetUserLocations(int id)
    {
        // This returns ids from GetUserLocationIdsAsync, which is the same kind of integer list
        // that UpdateUserLocations accepts in its body.
        var locationIds = await _userService.GetUserLocationIdsAsync(id);
        return Ok(locationIds);
    }

    [HttpPut("{id}/locations")]
    public async Task<IActionResult> UpdateUserLocations(int id, [FromBody] List<int> locationIds)
    {
        // The whole id list comes from the request body and is handed to the service as is, with
        // no validation in the controller.
        await _userService.UpdateUserLocationsAsync(id, locationIds);
        return Ok(new { Message = "مکان‌های مجاز کاربر بروزرسانی شد." });
    }

}
