/*
 * Uploads a small text file through the storage endpoint as the admin, then reads it back without
 * logging in, first from the returned url and then through a download link made by
 * IStorageTokenService for five minutes.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Quanobex.Storage.Application.Interfaces;

namespace Quanobex.Tests.Http;

[Collection("app")]
public class StorageHttpTests(AppFactory app)
{
    [Fact]
    public async Task Upload_is_served_at_uploads_and_downloaded_by_token()
    {
        var client = await app.LoginAsync();
        using var form = new MultipartFormDataContent { { new StringContent("hello storage"), "file", "note.txt" } };
        // The module query value selects the module the file is filed under.
        var uploaded = await (await client.PostAsync("/api/storage/upload?module=Docs", form)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("note.txt", uploaded.GetProperty("name").GetString());
        // A new client has no bearer token, so this read shows the returned url serves the file
        // without login.
        Assert.Equal("hello storage", await app.CreateClient().GetStringAsync(uploaded.GetProperty("url").GetString()));

        string link;
        using (var scope = app.Services.CreateScope())
            link = await scope.ServiceProvider.GetRequiredService<IStorageTokenService>()
                .GenerateDownloadLinkAsync(uploaded.GetProperty("id").GetInt32(), TimeSpan.FromMinutes(5));
        // The link's token is the text after "/api/storage/f/", which the anonymous client then
        // requests.
        var token = link.Split("/api/storage/f/")[1];
        Assert.Equal("hello storage", await app.CreateClient().GetStringAsync("/api/storage/f/" + token));
    }
}
