/*
 * Serves a stored file to callers without authentication by the token in its URL. The token
 * service turns the token into a file record, whose physical path is streamed with its content
 * type; a null record or a missing file on disk gives 404.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Quanobex.Storage.Application.Interfaces;


namespace Quanobex.Storage.Module.Controllers;

[ApiController]
[Route("api/storage/f")]
[AllowAnonymous]
public class FileAccessController : ControllerBase
{
    private readonly IStorageTokenService _tokenService;

    public FileAccessController(IStorageTokenService tokenService)
    {
        _tokenService = tokenService;
    }

    [HttpGet("{token}")]
    public async Task<IActionResult> AccessFile(string token, CancellationToken ct)
    {
        var file = await _tokenService.ValidateAndGetFileAsync(token, ct);

        if (file == null || !System.IO.File.Exists(file.PhysicalPath))
        {
            return NotFound("فایل یافت نشد یا لینک منقضی شده است.");
        }
        var fileStream = new FileStream(file.PhysicalPath, FileMode.Open, FileAccess.Read);
        // Range processing lets clients fetch partial content or resume downloads, and the result
        // disposes the stream after sending.
        return File(fileStream, file.ContentType, enableRangeProcessing: true);
    }
}
