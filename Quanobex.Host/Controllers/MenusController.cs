/*
 * Serves an authenticated GET on api/menus. It reads the current user's permissions, passes them
 * unchanged to the menu service, and returns whatever menus the service selects in a 200 response.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Quanobex.Host.Controllers;

[ApiController]
[Route("api/menus")]
[Authorize]
public class MenusController : ControllerBase
{
    private readonly Quanobex.Shared.Application.Menus.Interfaces.IMenuService _menuService;
    private readonly Quanobex.Shared.Kernel.Services.ICurrentUserService _currentUser;

    public MenusController(Quanobex.Shared.Application.Menus.Interfaces.IMenuService menuService,
        Quanobex.Shared.Kernel.Services.ICurrentUserService currentUser)
    {
        _menuService = menuService;
        _currentUser = currentUser;
    }

    [HttpGet]
    public IActionResult GetAllMenus()
    {
        var userPermissions  = _currentUser.Permissions;
        // Any filtering by permission happens inside the menu service, because the controller
        // itself does no filtering.
        var menus = _menuService.GetMenusForUser(userPermissions);
        return Ok(menus);
    }
}
