/*
 * Runs the Storage module's services in a ModuleTestHost alongside Identity. It uploads a small
 * text file through IFileStorageService and checks where the file lands and how it is recorded. It
 * also checks how download tokens grant or refuse access and that the archiving worker starts.
 * Upload uses its own scope, so each test reads results back through a separate one.
 */
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quanobex.Identity.Module;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Storage.Application.Interfaces;
using Quanobex.Storage.Infrastructure.Data;
using Quanobex.Storage.Infrastructure.Workers;
using Quanobex.Storage.Module;
using Quanobex.Tests.Common;

namespace Quanobex.Tests.Storage;

/// <summary>
/// The Storage module's services as StorageModuleDefinition registers them, on the stand-in, beside
/// Identity (which registers IGlobalSettingService, as in the program).
/// </summary>
public sealed class StorageServiceTests : IDisposable
{
    private readonly ModuleTestHost _host = new ModuleTestHost(new IModule[] { new IdentityModuleDefinition(), new StorageModuleDefinition() }).Configure();

    public void Dispose() => _host.Dispose();

    private async Task<int> Upload(string content = "hello")
    {
        using var scope = _host.Scope();
        var bytes = Encoding.UTF8.GetBytes(content);
        // The upper-case .TXT name shows the extension being normalised, since the stored record
        // holds .txt.
        var file = new FormFile(new MemoryStream(bytes), 0, bytes.Length, "file", "Note.TXT") { Headers = new HeaderDictionary(), ContentType = "text/plain" };
        return (await scope.ServiceProvider.GetRequiredService<IFileStorageService>().UploadAsync(file, "General")).Id;
    }

    [Fact]
    public async Task Upload_lands_under_the_base_path_where_uploads_serves_it_and_is_recorded()
    {
        var id = await Upload();

        using var scope = _host.Scope();
        var saved = await scope.ServiceProvider.GetRequiredService<StorageDbContext>().AppFiles.FindAsync(id);
        var basePath = _host.Configuration["StorageSettings:BasePath"]!;
        // The physical path is the configured base path joined with the public URL minus its
        // /uploads/ prefix, so the URL maps directly onto the file.
        Assert.Equal(Path.Combine(basePath, saved!.PublicUrl["/uploads/".Length..]), saved.PhysicalPath);
        Assert.Equal("hello", File.ReadAllText(saved.PhysicalPath));
        Assert.Equal(".txt", saved.Extension);
    }

    [Fact]
    public async Task A_token_opens_its_file_until_it_expires_or_is_spent_and_an_unknown_token_opens_nothing()
    {
        var id = await Upload();
        using var scope = _host.Scope();
        var tokens = scope.ServiceProvider.GetRequiredService<IStorageTokenService>();
        async Task<string> Token(TimeSpan expireIn, bool singleUse = false) =>
            (await tokens.GenerateDownloadLinkAsync(id, expireIn, singleUse)).Split("/api/storage/f/")[1];

        var valid = await Token(TimeSpan.FromMinutes(5));
        Assert.Equal(id, (await tokens.ValidateAndGetFileAsync(valid))!.Id);
        // A token that is not single-use still opens the file after its first validation.
        Assert.NotNull(await tokens.ValidateAndGetFileAsync(valid));
        // A negative lifetime produces a token that is already expired, so validation returns
        // null.
        Assert.Null(await tokens.ValidateAndGetFileAsync(await Token(TimeSpan.FromMinutes(-1))));
        var once = await Token(TimeSpan.FromMinutes(5), singleUse: true);
        Assert.NotNull(await tokens.ValidateAndGetFileAsync(once));
        // A single-use token is spent by its first validation, so the second one returns null.
        Assert.Null(await tokens.ValidateAndGetFileAsync(once));
        Assert.Null(await tokens.ValidateAndGetFileAsync("no-such-token"));
    }

    [Fact]
    public async Task Archiving_worker_is_registered_and_starts_without_fault()
    {
        var worker = _host.Services.GetServices<IHostedService>().OfType<FileArchivingWorker>().Single();
        await worker.StartAsync(CancellationToken.None);
        await Task.Delay(500);
        // The check is IsFaulted rather than IsCompleted, so the test passes whether the worker is
        // still running or has finished cleanly.
        Assert.False(worker.ExecuteTask!.IsFaulted);
        await worker.StopAsync(CancellationToken.None);
    }
}
