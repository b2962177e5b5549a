using System.Net.Http.Json;
using System.Text.Json;

namespace Quanobex.Tests.Http;

[Collection("app")]
public class SmokeTests(AppFactory app)
{
    [Fact]
    public async Task Admin_logs_in_and_reads_the_menus()
    {
        var client = await app.LoginAsync();
        var menus = await client.GetFromJsonAsync<JsonElement>("/api/menus");
        Assert.True(menus.GetArrayLength() > 0);
    }
}
