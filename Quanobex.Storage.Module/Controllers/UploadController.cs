/*
 * Takes an authenticated multipart upload and passes the file to the storage service with a module
 * label, which is "General" when the query omits it. It returns the stored record's id, public
 * URL, original name and content type.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Quanobex.Storage.Application.Interfaces;

namespace Quanobex.Storage.Module.Controllers;

[ApiController]
[Route("api/storage")]
[Authorize]
public class UploadController : ControllerBase
{
    private readonly IFileStorageService _storageService;

    public UploadController(IFileStorageService storageService)
    {
        _storageService = storageService;
    }

    [HttpPost("upload")]
    public async Task<IActionResult> Upload(IFormFile file,[FromQuery] string module = "General", CancellationToken ct = default)
    {
        // A null or zero-length file is rejected with 400 before the storage service is called.
        if (file == null || file.Length == 0) return BadRequest("فایل نامعتبر است.");

        try 
        {
            // 🔥 پاس دادن پارامتر module به متد آپلود
            var result = await _storageService.UploadAsync(file, module, ct);

            return Ok(new 
            { 
                Id = result.Id,
                Url = result.PublicUrl,
                Name = result.OriginalName,
                ContentType = result.ContentType
            });
        }
        catch (Exception ex)
        {
            // Any exception from the upload becomes a 500 response whose text ends with the
            // exception message.
            return StatusCode(500, "خطا در آپلود: " + ex.Message);
        }
    }
}
