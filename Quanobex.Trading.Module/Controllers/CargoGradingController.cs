/*
 * Reads and writes the grading matrix of a manifest under api/trading/cargo-grading through an
 * injected ICargoGradingService, and replaces the manifest's grading document list. Reading needs
 * only the class-level view permission, while both writes also need the edit permission. None of
 * the actions catch exceptions, so service failures reach the framework pipeline instead of a {
 * message } 400 body.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Kernel.Attributes;
using Quanobex.Trading.Application.DTOs.Grading;
using Quanobex.Trading.Application.Interfaces;

namespace Quanobex.Trading.Module.Controllers
{
    [ApiController]
    [Route("api/trading/cargo-grading")]
    [Authorize]
    [RequirePermission("Trading:CargoGrading:View")]
    public class CargoGradingController : ControllerBase
    {
        private readonly ICargoGradingService _gradingService;

        public CargoGradingController(ICargoGradingService gradingService)
        {
            _gradingService = gradingService;
        }

        [HttpGet("matrix/{manifestId}")]
        public async Task<IActionResult> GetMatrix(int manifestId, CancellationToken ct)
        {
            var matrix = await _gradingService.GetManifestGradingMatrixAsync(manifestId, ct);
            return Ok(matrix);
        }

        /// <summary>
        /// GET and POST share the matrix/{manifestId} route and are told apart only by HTTP verb.
        /// </summary>
        [HttpPost("matrix/{manifestId}")]
        [RequirePermission("Trading:CargoGrading:Edit")]
        public async Task<IActionResult> SaveMatrix(int manifestId, [FromBody] SaveManifestGradingDto input, CancellationToken ct)
        {
            await _gradingService.SaveManifestGradingAsync(manifestId, input, ct);
            return Ok(new { message = "ارزیابی کیفی با موفقیت ثبت شد." });
        }

        [HttpPatch("documents/{manifestId}")]
        [RequirePermission("Trading:CargoGrading:Edit")]
        public async Task<IActionResult> UpdateDocuments(int manifestId, [FromBody] List<string> urls, CancellationToken ct)
        {
            // The body is a bare JSON array of URL strings passed through unchanged. Success
            // returns an empty 200.
            await _gradingService.UpdateGradingDocumentsAsync(manifestId, urls, ct);
            return Ok();
        }
    }
}
