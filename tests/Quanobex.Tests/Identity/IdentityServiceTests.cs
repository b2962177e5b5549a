/*
 * xUnit builds a new instance of the class for each test, so every test starts from its own newly
 * configured host. The ids these tests use rely on this: the clerk is always user 2 after the
 * seeded admin, and locations are numbered in creation order. Services are reached through With,
 * which opens a fresh scope for each call, so each step sees only what earlier steps saved. The
 * tests cover login, token refresh and password change, JWT claims, users, locations, the
 * messenger configs and the nightly worker.
 */
using System.IdentityModel.Tokens.Jwt;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.IdentityModel.Tokens;
using Quanobex.Identity.Application.DTOs;
using Quanobex.Identity.Application.Interfaces;
using Quanobex.Identity.Infrastructure.Data;
using Quanobex.Identity.Infrastructure.Workers;
using Quanobex.Identity.Module;
using Quanobex.Identity.Module.Controllers;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Tests.Common;

namespace Quanobex.Tests.Identity;

/// <summary>
/// The Identity module's services as IdentityModuleDefinition registers them, on the stand-in,
/// after its Configure has created and seeded the database.
/// </summary>
public sealed class IdentityServiceTests : IDisposable
{
    private const string AdminPassword = "CHANGE_ME_ADMIN_PASSWORD";
    private readonly ModuleTestHost _host = new ModuleTestHost(new IModule[] { new IdentityModuleDefinition() }).Configure();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// The service is resolved in a scope that lasts only for this call, and the action is awaited
    /// inside it. Scoped services such as the DbContext are therefore disposed right after, and any
    /// result is read back through a new scope.
    /// </summary>
    private async Task<TResult> With<TService, TResult>(Func<TService, Task<TResult>> action) where TService : notnull
    {
        using var scope = _host.Scope();
        return await action(scope.ServiceProvider.GetRequiredService<TService>());
    }

    /// <summary>
    /// This adapts an action that returns no result to the generic overload by returning a
    /// throwaway true, so both overloads share one scope path.
    /// </summary>
    private Task With<TService>(Func<TService, Task> action) where TService : notnull =>
        With<TService, bool>(async s => { await action(s); return true; });

    private Task<LoginResponse> Login(string username, string password) =>
        With<IAuthService, LoginResponse>(a => a.LoginAsync(new LoginRequest { Username = username, Password = password }));

    /// <summary>
    /// ReadJwtToken parses the token without validating its signature and keeps the raw claim
    /// names. The method returns every value of the given type, and an empty list means the claim
    /// is absent.
    /// </summary>
    private static List<string> Claims(string token, string type) =>
        new JwtSecurityTokenHandler().ReadJwtToken(token).Claims.Where(c => c.Type == type).Select(c => c.Value).ToList();

    /// <summary>Registers user 2 "clerk" (password "pw"), creates the locations and assigns location 1 to the clerk.</summary>
    private async Task AddClerkAt(params string[] locations)
    {
        await With<IUserService>(u => u.RegisterNewUserAsync(new RegisterRequest { Username = "clerk", Password = "pw", DisplayName = "Clerk" }));
        foreach (var title in locations) await With<ILocationService>(l => l.CreateAsync(new LocationDto { Title = title }));
        // Only location 1 is assigned, whatever titles are passed. With two titles, the clerk gets
        // the first location and the second stays unassigned.
        await With<IUserService>(u => u.UpdateUserLocationsAsync(2, new List<int> { 1 }));
    }

    [Fact]
    public async Task Configure_SeedsAdminRolesAndSettings()
    {
        using var scope = _host.Scope();
        var db = scope.ServiceProvider.GetRequiredService<IdentityDbContext>();
        Assert.True(await db.AppUsers.AnyAsync(u => u.Username == "admin"));
        // The role names are sorted so the comparison does not depend on the order in which they
        // were seeded.
        Assert.Equal(new[] { "ChatAdmin", "IdentityAdmin", "SuperAdmin", "TradingAdmin", "User" },
            await db.AppRoles.Select(r => r.Name).OrderBy(n => n).ToListAsync());
        Assert.Equal(2, await scope.ServiceProvider.GetRequiredService<IGlobalSettingService>().GetValueAsync("System.NightlySyncHour", 0));
        Assert.Equal(34, (await scope.ServiceProvider.GetRequiredService<IGlobalSettingService>().GetValueAsync("Legacy.SystemCodes", new Quanobex.Trading.Application.DTOs.Settings.LegacySystemCodesDto())).DailySales.Id);
    }

    [Fact]
    public async Task Login_Refresh_ChangePassword()
    {
        var login = await Login("admin", AdminPassword);
        // Because the claims are read raw, the short JWT name unique_name is matched, not a mapped
        // ClaimTypes URI.
        Assert.Equal(new[] { "admin" }, Claims(login.Token, "unique_name"));

        var refreshed = await With<IAuthService, LoginResponse>(a =>
            a.RefreshTokenAsync(new RefreshTokenRequest { AccessToken = login.Token, RefreshToken = login.RefreshToken }));
        // Refreshing rotates the refresh token, so the new pair's refresh token differs from the
        // one issued at login.
        Assert.NotEqual(login.RefreshToken, refreshed.RefreshToken);

        // The request names no user, yet the next login shows that the admin's password is the one
        // that changed.
        await With<IAuthService>(a => a.ChangePasswordAsync(new ChangePasswordRequest { CurrentPassword = AdminPassword, NewPassword = "new-pass" }));
        Assert.Equal("admin", (await Login("admin", "new-pass")).Username);
        // The change revoked every refresh token of the user.
        await Assert.ThrowsAsync<SecurityTokenException>(() => With<IAuthService>(a =>
            a.RefreshTokenAsync(new RefreshTokenRequest { AccessToken = refreshed.Token, RefreshToken = refreshed.RefreshToken })));
    }

    [Fact]
    public async Task Login_WrongPasswordRefused_UnknownUserEndsAtLegacyConnection()
    {
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Login("admin", "wrong"));
        // No local user: the legacy accounting server is asked, and no LegacyServerRoot is set here.
        var legacy = await Assert.ThrowsAsync<Exception>(() => Login("someone", "pw"));
        Assert.Contains("در دسترس نیست", legacy.Message);
        // A wrong current password also ends in a plain Exception, whereas a wrong login password
        // gives UnauthorizedAccessException.
        await Assert.ThrowsAsync<Exception>(() => With<IAuthService>(a =>
            a.ChangePasswordAsync(new ChangePasswordRequest { CurrentPassword = "wrong", NewPassword = "x" })));
    }

    [Fact]
    public async Task RefreshToken_InvalidExpiredOrReusedIsRefused()
    {
        var login = await Login("admin", AdminPassword);
        // Each refresh attempt runs in its own scope, so a refused attempt does not affect the
        // next one.
        Task Refresh(string access, string refresh) => With<IAuthService>(a =>
            a.RefreshTokenAsync(new RefreshTokenRequest { AccessToken = access, RefreshToken = refresh }));

        await Assert.ThrowsAsync<SecurityTokenException>(() => Refresh(login.Token, "not-a-token"));
        await Assert.ThrowsAsync<SecurityTokenException>(() => Refresh("not-a-jwt", login.RefreshToken));

        // The first use spends the refresh token. Replaying the same pair on the next line is
        // therefore refused.
        await Refresh(login.Token, login.RefreshToken);
        await Assert.ThrowsAsync<SecurityTokenException>(() => Refresh(login.Token, login.RefreshToken));

        // A second login issues a fresh refresh token, so expiring it here is separate from the
        // token already spent above.
        var second = await Login("admin", AdminPassword);
        // ExecuteUpdateAsync writes straight to the database, moving the expiry one minute into
        // the past without going through the service.
        await With<IdentityDbContext>(db => db.UserRefreshTokens.Where(t => t.Token == second.RefreshToken)
            .ExecuteUpdateAsync(s => s.SetProperty(t => t.ExpiryDate, DateTime.UtcNow.AddMinutes(-1))));
        await Assert.ThrowsAsync<SecurityTokenException>(() => Refresh(second.Token, second.RefreshToken));
    }

    [Fact]
    public async Task Users_RegisterLookupsAndLocations()
    {
        await AddClerkAt("Branch");
        // Registering the same username a second time must fail.
        await Assert.ThrowsAsync<Exception>(() => With<IUserService>(u => u.RegisterNewUserAsync(new RegisterRequest { Username = "clerk", Password = "pw" })));
        Assert.Contains("clerk", await With<IUserService, List<string>>(u => u.GetDistinctUsernamesAsync()));
        Assert.Contains("Clerk", await With<IUserService, List<string>>(u => u.GetDistinctDisplayNamesAsync()));

        // Setting the same list again replaces it.
        await With<IUserService>(u => u.UpdateUserLocationsAsync(2, new List<int> { 1 }));
        // After the repeated assignment the clerk still holds exactly location 1, not a duplicate
        // entry.
        Assert.Equal(new[] { 1 }, await With<IUserService, List<int>>(u => u.GetUserLocationIdsAsync(2)));
    }

    [Fact]
    public async Task Users_List()
    {
        // The filter value adm matches admin as part of the name, and admin is the only user at
        // this point.
        var page = await With<IUserService, PagedResultDto<UserDto>>(u => u.GetAllUsersAsync(new UserFilterDto { Username = "adm" }));
        Assert.Equal("admin", Assert.Single(page.Data).Username);
    }

    [Fact]
    public async Task Permissions_AndLocations_InLoginAndToken()
    {
        var admin = await Login("admin", AdminPassword);
        Assert.Contains("Identity:Register", admin.Permissions);
        Assert.Contains("Identity:Register", Claims(admin.Token, "permission"));
        // The admin's single location claim is -1 even though no location is assigned to it, while
        // the clerk below carries its assigned id.
        Assert.Equal(new[] { "-1" }, Claims(admin.Token, "location"));

        // A registered user gets the "User" role, which carries no permissions.
        await AddClerkAt("Branch");
        var clerk = await Login("clerk", "pw");
        Assert.Empty(clerk.Permissions);
        Assert.Empty(Claims(clerk.Token, "permission"));
        // The clerk's location claim is the id assigned in AddClerkAt, written as a string.
        Assert.Equal(new[] { "1" }, Claims(clerk.Token, "location"));
    }

    [Fact]
    public async Task Locations_CreateListEditDeleteAndMine()
    {
        await With<ILocationService>(l => l.CreateAsync(new LocationDto { Title = "North" }));
        await With<ILocationService>(l => l.CreateAsync(new LocationDto { Title = "South" }));
        // Location 2 is South, the second one created; the update renames it and deactivates it.
        await With<ILocationService>(l => l.UpdateAsync(2, new LocationDto { Title = "South 2", IsActive = false }));

        var all = await With<ILocationService, PagedResultDto<LocationDto>>(l => l.GetAllAsync(new BaseFilterDto()));
        // The paged list includes the inactive location, while the lookup on the next line returns
        // only active ones.
        Assert.Equal(new[] { "North", "South 2" }, all.Data.Select(x => x.Title));
        Assert.Equal(new[] { "North" }, (await With<IIdentityLookupService, List<LookupItemDto>>(l => l.GetActiveLocationsAsync())).Select(x => x.Title));
        // For the admin, user 1, one entry comes back, although two locations exist and none is
        // assigned.
        Assert.Single(await With<ILocationService, List<object>>(l => l.GetMyLocationsAsync(1)));

        // Location 2 is assigned to no user, so it can be deleted, and the total drops from 2 to
        // 1.
        await With<ILocationService>(l => l.DeleteAsync(2));
        Assert.Equal(1, (await With<ILocationService, PagedResultDto<LocationDto>>(l => l.GetAllAsync(new BaseFilterDto()))).TotalCount);
    }

    [Fact]
    public async Task Locations_InUseIsNotDeleted_MineAreTheAssignedOnes()
    {
        await AddClerkAt("North", "South");

        // The clerk holds only location 1, so only one of the two locations is returned.
        Assert.Single(await With<ILocationService, List<object>>(l => l.GetMyLocationsAsync(2)));
        // Location 1 is assigned to the clerk, so deleting it throws and both locations remain, as
        // the count below shows.
        await Assert.ThrowsAnyAsync<Exception>(() => With<ILocationService>(l => l.DeleteAsync(1)));
        Assert.Equal(2, (await With<ILocationService, PagedResultDto<LocationDto>>(l => l.GetAllAsync(new BaseFilterDto()))).TotalCount);
    }

    [Fact]
    public async Task MessengerPublicConfigs_ListsTheSeededActivePlatforms()
    {
        using var scope = _host.Scope();
        var controller = new MessengerSettingsController(scope.ServiceProvider.GetRequiredService<IGlobalSettingService>());
        // The controller is built by hand and called with a default cancellation token. The result
        // must be an Ok whose value is a List<object>.
        var platforms = Assert.IsType<List<object>>(Assert.IsType<OkObjectResult>(await controller.GetPublicConfigs(default)).Value);
        Assert.Equal(3, platforms.Count);
    }

    [Fact]
    public async Task NightlyWorker_IsRegisteredAndWaitsForItsHour()
    {
        var worker = _host.Services.GetServices<IHostedService>().OfType<IdentityNightlyWorker>().Single();
        await worker.StartAsync(default);
        // The one-second wait gives the worker time to start. An ExecuteTask that is still
        // incomplete shows it is waiting, not finished or faulted.
        await Task.Delay(1000);
        Assert.False(worker.ExecuteTask!.IsCompleted);
        // Stopping cancels the wait so the host can be disposed.
        await worker.StopAsync(default);
    }
}
