using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Quanobex.Shared.Application.Authorization;
using Quanobex.Shared.Application.Menus.Enums;
using Quanobex.Shared.Kernel.Services;

namespace Quanobex.Shared.Kernel.Attributes;

/// <summary>
/// Lets the request through only when the user holds one of the comma-separated permissions.
/// On a controller and on an action, both must pass. Not signed in gives 401, refused gives 403.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class RequirePermissionAttribute(string permissions) : Attribute, IAuthorizationFilter
{
    public string Permissions { get; } = permissions;

    public void OnAuthorization(AuthorizationFilterContext context)
    {
        if (context.HttpContext.User.Identity?.IsAuthenticated != true)
        {
            context.Result = new UnauthorizedResult();
            return;
        }

        var services = context.HttpContext.RequestServices;
        var currentUser = services.GetRequiredService<ICurrentUserService>();
        var evaluator = services.GetRequiredService<IPermissionEvaluator>();
        var required = Permissions.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (!evaluator.HasAccess(currentUser.Permissions, required, PermissionMatchMode.Any))
        {
            context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
        }
    }
}
