/*
 * Hosts PermissionProbeController in a test server whose MVC app sees only this test assembly's
 * controllers. A middleware turns the comma-separated X-Permissions header into the caller's
 * permission claims. Each theory case builds its own app and sends one GET. A request with no
 * header gets 401. A caller passes only if it holds the class's Area:View and, on edit, at least
 * one of the action's listed permissions.
 */
using System.Net;
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Quanobex.Shared.Application;
using Quanobex.Shared.Kernel.Attributes;
using Quanobex.Shared.Kernel.Services;

namespace Quanobex.Tests.Shared;

[ApiController, Route("probe"), RequirePermission("Area:View")]
public class PermissionProbeController : ControllerBase
{
    [HttpGet("view")] public string View() => "ok";
    /// <summary>
    /// Either entry in the comma-separated list satisfies the action, but the class-level Area:View
    /// still applies on top of it, so Area:Admin alone gets 403.
    /// </summary>
    [HttpGet("edit"), RequirePermission("Area:Edit, Area:Admin")] public string Edit() => "ok";
}

/// <summary>
/// RequirePermission on a controller and an action, in an MVC app with the shared permission
/// evaluator and the claims-based current user; the caller's "permission" claims come from a header.
/// </summary>
public class RequirePermissionTests
{
    [Theory]
    [InlineData("view", null, HttpStatusCode.Unauthorized)]
    [InlineData("view", "Area:View", HttpStatusCode.OK)]
    [InlineData("view", "Area:Edit", HttpStatusCode.Forbidden)]
    [InlineData("edit", "Area:View", HttpStatusCode.Forbidden)]
    [InlineData("edit", "Area:View,Area:Admin", HttpStatusCode.OK)]
    [InlineData("edit", "Area:Admin", HttpStatusCode.Forbidden)]
    public async Task Any_listed_permission_passes_and_class_and_action_attributes_both_apply(string action, string? permissions, HttpStatusCode expected)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Services.AddControllers().ConfigureApplicationPartManager(m =>
        {
            // Clearing the parts first limits controller discovery to the test assembly.
            m.ApplicationParts.Clear();
            m.ApplicationParts.Add(new AssemblyPart(typeof(PermissionProbeController).Assembly));
        });
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddSharedApplicationServices();
        builder.Services.AddScoped<ICurrentUserService, CurrentUserService>();
        await using var app = builder.Build();
        app.Use((context, next) =>
        {
            if (context.Request.Headers.TryGetValue("X-Permissions", out var header))
                context.User = new ClaimsPrincipal(new ClaimsIdentity(header.ToString().Split(',').Select(p => new Claim("permission", p)), "Test"));
            return next();
        });
        app.MapControllers();
        await app.StartAsync();

        var request = new HttpRequestMessage(HttpMethod.Get, $"/probe/{action}");
        if (permissions != null) request.Headers.Add("X-Permissions", permissions);
        var response = await app.GetTestClient().SendAsync(request);

        Assert.Equal(expected, response.StatusCode);
    }
}
