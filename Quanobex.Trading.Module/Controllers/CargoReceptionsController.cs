/*
 * Handles cargo reception manifests under api/trading/cargo-reception by forwarding each request
 * to an injected ICargoReceptionService. The routes cover drafts (create one, look up a driver's
 * active one), full create, update and delete, a close toggle, moving an item to another shipper,
 * freight updates, print counting, and the hours since a driver's last reception. Every action
 * requires sign-in and the class-level view permission, and edit, delete and freight routes add
 * their own attribute. Most actions catch any exception into a 400 { message } body. The
 * active-draft lookup, the list, the print counter and the hours-ago query do not catch.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Kernel.Attributes;
using Quanobex.Trading.Application.DTOs.CargoReceptions;
using Quanobex.Trading.Application.Interfaces;

namespace Quanobex.Trading.Module.Controllers
{
    [ApiController]
    [Route("api/trading/cargo-reception")]
    [Authorize]
    [RequirePermission("Trading:CargoReceptions:View")]
    public class CargoReceptionsController : ControllerBase
    {
        private readonly ICargoReceptionService _cargoReceptionService;

        public CargoReceptionsController(ICargoReceptionService cargoReceptionService)
        {
            _cargoReceptionService = cargoReceptionService;
        }

        [HttpPost("draft")]
        public async Task<IActionResult> CreateDraft([FromBody] CreateManifestDraftDto input, CancellationToken ct)
        {
            try
            {
                int draftId = await _cargoReceptionService.CreateDraftAsync(input, ct);
                // The new id is wrapped as { draftId } so clients read a named field rather than a
                // bare number.
                return Ok(new { draftId });
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }

        [HttpGet("active-draft/{driverId}")]
        public async Task<IActionResult> GetActiveDraft(int driverId, CancellationToken ct)
        {
            // The id is nullable. When the driver has no active draft, the response is still 200
            // with { draftId: null }, not a 404.
            int? draftId = await _cargoReceptionService.GetActiveDraftIdAsync(driverId, ct);
            return Ok(new { draftId });
        }

        [HttpPost]
        public async Task<IActionResult> Create([FromBody] CreateCargoReceptionDto input, CancellationToken cancellationToken)
        {
            try
            {
                // Create returns the service's result object, while Update below, using the same
                // DTO, returns only a fixed message.
                var result = await _cargoReceptionService.CreateAsync(input, cancellationToken);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }

        [HttpGet]
        public async Task<IActionResult> GetPagedList([FromQuery] CargoManifestFilterDto filter, CancellationToken cancellationToken)
        {
            var result = await _cargoReceptionService.GetPagedListAsync(filter, cancellationToken);
            return Ok(result);
        }

        [HttpGet("{id}")]
        public async Task<IActionResult> GetById(int id, CancellationToken cancellationToken)
        {
            try
            {
                var result = await _cargoReceptionService.GetByIdAsync(id, cancellationToken);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }

        [HttpPut("{id}")]
        [RequirePermission("Trading:CargoReceptions:Edit")]
        public async Task<IActionResult> Update(int id, [FromBody] CreateCargoReceptionDto input, CancellationToken cancellationToken)
        {
            try
            {
                await _cargoReceptionService.UpdateAsync(id, input, cancellationToken);
                return Ok(new { message = "سردفتر با موفقیت ویرایش شد." });
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }

        [HttpDelete("{id}")]
        [RequirePermission("Trading:CargoReceptions:Delete")]
        public async Task<IActionResult> Delete(int id, CancellationToken cancellationToken)
        {
            try
            {
                await _cargoReceptionService.DeleteAsync(id, cancellationToken);
                return Ok(new { message = "سردفتر با موفقیت حذف شد." });
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }

        /// <summary>
        /// Unlike the Edit-gated routes, the close toggle needs nothing beyond the class-level view
        /// permission.
        /// </summary>
        [HttpPatch("{id}/toggle-status")]
        public async Task<IActionResult> ToggleStatus(int id, CancellationToken cancellationToken)
        {
            try
            {
                await _cargoReceptionService.ToggleCloseStatusAsync(id, cancellationToken);
                return Ok(new { message = "وضعیت سردفتر با موفقیت تغییر کرد." });
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }

        [HttpPost("{id}/move-item")]
        [RequirePermission("Trading:CargoReceptions:Edit")]
        public async Task<IActionResult> MoveItem(int id, [FromBody] MoveCargoItemDto input, CancellationToken ct)
        {
            try
            {
                // The route id and the DTO are handed to the service together, and the service
                // performs the move. It is gated by the Edit permission.
                await _cargoReceptionService.MoveItemToShipperAsync(id, input, ct);
                return Ok(new { message = "کالا با موفقیت به صاحب بار جدید منتقل شد." });
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }

        /// <summary>
        /// The attribute receives one comma-separated string naming three permissions. How that
        /// list is evaluated is defined by RequirePermission.
        /// </summary>
        [HttpPatch("{id}/freight")]
        [RequirePermission("Trading:CargoReceptions:Edit,Trading:ManifestFreight:Create,Trading:ManifestFreight:CreateAmountsOnly")]
        public async Task<IActionResult> UpdateFreight(int id, [FromBody] UpdateManifestFreightDto input, CancellationToken cancellationToken)
        {
            try
            {
                await _cargoReceptionService.UpdateFreightAsync(id, input, cancellationToken);
                return Ok(new { message = "کرایه بار با موفقیت بروزرسانی شد." });
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }

        [HttpPost("{id}/increment-print")]
        public async Task<IActionResult> IncrementPrintCount(int id, CancellationToken cancellationToken)
        {
            // Returns an empty 200 and has no catch, so a failed increment surfaces through the
            // framework pipeline.
            await _cargoReceptionService.IncrementPrintCountAsync(id, cancellationToken);
            return Ok();
        }

        [HttpGet("driver/{driverId}/last-reception-hours-ago")]
        public async Task<IActionResult> GetDriverLastReceptionHoursAgo(int driverId, [FromQuery] int? excludeManifestId, CancellationToken ct)
        {
            // excludeManifestId is optional and is passed as null when omitted. The service result
            // is wrapped as { hoursAgo }.
            var result = await _cargoReceptionService.GetDriverLastReceptionHoursAgoAsync(driverId, excludeManifestId, ct);
            return Ok(new { hoursAgo = result });
        }
    }
}
