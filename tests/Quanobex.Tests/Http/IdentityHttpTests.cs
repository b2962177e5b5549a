/*
 * Checks the identity module over HTTP: login, token refresh, menus and messenger configs, then
 * location and user management by the admin and what a new, restricted user can and cannot reach.
 * Names get a random suffix because the database is shared with the other tests of the collection.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Quanobex.Tests.Http;

/// <summary>
/// Shares the collection's single AppFactory, and with it the database, with the other HTTP test
/// classes.
/// </summary>
[Collection("app")]
public class IdentityHttpTests(AppFactory app)
{
    [Fact]
    public async Task Admin_logs_in_uses_and_refreshes_the_token_and_reads_menus_and_messenger_configs()
    {
        // A plain client carries no token; logging in does not add one to it, so menus answer 401
        // until the header is set by hand.
        var client = app.CreateClient();
        var login = await (await client.PostAsJsonAsync("/api/auth/login", new { username = "admin", password = "CHANGE_ME_ADMIN_PASSWORD" }))
            .Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/menus")).StatusCode);

        // The refresh call takes the access token and refresh token from the login together and
        // answers with a new access token.
        var refreshed = await client.PostAsJsonAsync("/api/auth/refresh-token",
            new { accessToken = login.GetProperty("token").GetString(), refreshToken = login.GetProperty("refreshToken").GetString() });
        var token = (await refreshed.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

        Assert.True((await client.GetFromJsonAsync<JsonElement>("/api/menus")).GetArrayLength() > 0);
        var configs = await client.GetFromJsonAsync<JsonElement[]>("/api/identity/messenger-settings/public-configs");
        // The public messenger configs must come back with exactly these three codes, in this
        // order.
        Assert.Equal(new[] { "rubika", "eitaa", "bale" }, configs!.Select(c => c.GetProperty("code").GetString()));
    }

    [Fact]
    public async Task Admin_manages_locations_and_users_and_a_new_user_sees_only_its_own()
    {
        var admin = await app.LoginAsync();
        var name = "id" + Guid.NewGuid().ToString("N")[..8];

        // Locations: create two, list, edit one, delete the other.
        foreach (var title in new[] { name + "-a", name + "-b" })
            (await admin.PostAsJsonAsync("/api/identity/locations", new { title })).EnsureSuccessStatusCode();
        // Only this test's locations are kept, found by the random name prefix; a page size of
        // 1000 is meant to return them on one page.
        async Task<JsonElement[]> Locations() => (await admin.GetFromJsonAsync<JsonElement>("/api/identity/locations?pageSize=1000"))
            .GetProperty("data").EnumerateArray().Where(l => l.GetProperty("title").GetString()!.StartsWith(name)).ToArray();
        var ids = (await Locations()).Select(l => l.GetProperty("id").GetInt32()).ToArray();
        (await admin.PutAsJsonAsync($"/api/identity/locations/{ids[0]}", new { title = name + "-edited", isActive = true })).EnsureSuccessStatusCode();
        (await admin.DeleteAsync($"/api/identity/locations/{ids[1]}")).EnsureSuccessStatusCode();
        // The edited title must remain and the deleted location must no longer be listed.
        Assert.Equal(new[] { name + "-edited" }, (await Locations()).Select(l => l.GetProperty("title").GetString()));
        Assert.Contains(await admin.GetFromJsonAsync<JsonElement[]>("/api/identity/lookups/locations"), l => l.GetProperty("id").GetInt32() == ids[0]);

        // Users: register, list, lookups, set and read the locations.
        (await admin.PostAsJsonAsync("/api/identity/users", new { username = name, password = "pw1", displayName = name.ToUpper() })).EnsureSuccessStatusCode();
        var userId = (await admin.GetFromJsonAsync<JsonElement>($"/api/identity/users?username={name}")).GetProperty("data")[0].GetProperty("id").GetInt32();
        Assert.Contains(name, await admin.GetFromJsonAsync<string[]>("/api/identity/users/lookup/usernames"));
        Assert.Contains(name.ToUpper(), await admin.GetFromJsonAsync<string[]>("/api/identity/users/lookup/display-names"));
        (await admin.PutAsJsonAsync($"/api/identity/users/{userId}/locations", new[] { ids[0] })).EnsureSuccessStatusCode();
        // The locations saved for the user read back as exactly the one location set.
        Assert.Equal(new[] { ids[0] }, await admin.GetFromJsonAsync<int[]>($"/api/identity/users/{userId}/locations"));

        // The new user: its own location only, no user management, fewer menus; it changes its password.
        var user = await app.LoginAsync(name, "pw1");
        // The new user's own locations list holds only the location assigned to it.
        Assert.Equal(ids[0], Assert.Single(await user.GetFromJsonAsync<JsonElement[]>("/api/identity/locations/my-locations")!).GetProperty("id").GetInt32());
        // Without user-management rights the new user gets 403 on the users list, and it sees
        // fewer menus than the admin.
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("/api/identity/users")).StatusCode);
        Assert.True((await user.GetFromJsonAsync<JsonElement>("/api/menus")).GetArrayLength() < (await admin.GetFromJsonAsync<JsonElement>("/api/menus")).GetArrayLength());
        (await user.PostAsJsonAsync("/api/auth/change-password", new { currentPassword = "pw1", newPassword = "pw2" })).EnsureSuccessStatusCode();
        // LoginAsync throws on a failed login, so logging in with the new password proves the
        // change took effect.
        await app.LoginAsync(name, "pw2");
    }
}
