/*
 * Exposes HTTP endpoints under api/trading/cargo-dispatches and passes each request to an injected
 * ICargoDispatchService, then turns the outcome into a response. Every action requires a signed-in
 * user and the class-level view permission, and several draft and finalized routes add a narrower
 * permission attribute on top. Most actions wrap the service call in try/catch and return any
 * exception as a 400 whose body is { message } with the exception text. The list, daily report and
 * print-counter actions have no catch, so their failures go to the framework's exception handling.
 * The routes cover the dispatch lifecycle: create, update and add items on drafts, finalize or
 * save progress, revert, restore, and cancel.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Kernel.Attributes;
using Quanobex.Trading.Application.DTOs.CargoDispatches;
using Quanobex.Trading.Application.Interfaces;

namespace Quanobex.Trading.Module.Controllers
{
    [ApiController]
    [Route("api/trading/cargo-dispatches")]
    [Authorize]
    [RequirePermission("Trading:CargoDispatches:View")]
    public class CargoDispatchesController : ControllerBase
    {
        /// <summary>
        /// Single service dependency supplied by DI; every action delegates its work to it and
        /// holds no state of its own.
        /// </summary>
        private readonly ICargoDispatchService _service;

        public CargoDispatchesController(ICargoDispatchService service)
        {
            _service = service;
        }

        [HttpPost("draft")]
        public async Task<IActionResult> CreateDraft([FromBody] CreateDispatchDraftDto input, CancellationToken ct)
        {
            try
            {
                // The result is held as dynamic, so Ok serializes whatever runtime object the
                // service returns and the response has no compile-time shape.
                dynamic result = await _service.CreateDraftAsync(input, ct);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }

        /// <summary>
        /// Reuses the create DTO for edits, and the route id picks the draft. It needs Draft:Edit
        /// in addition to the class-level view permission.
        /// </summary>
        [HttpPut("{id}/draft")]
        [RequirePermission("Trading:CargoDispatches:Draft:Edit")]
        public async Task<IActionResult> UpdateDraft(int id, [FromBody] CreateDispatchDraftDto input, CancellationToken ct)
        {
            try
            {
                dynamic result = await _service.UpdateDraftAsync(id, input, ct);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }

        [HttpPost("{id}/finalize")]
        public async Task<IActionResult> Finalize(int id, [FromBody] FinalizeDispatchDto input, CancellationToken ct)
        {
            try
            {
                // Finalize and SaveProgress call the same service method and differ only in this
                // boolean, which is false here. Any difference between a final commit and a
                // partial save is decided inside the service.
                await _service.FinalizeDispatchAsync(id, input, false, ct);
                return Ok(new { message = "بارگیری با موفقیت ثبت نهایی شد و موجودی کسر گردید." });
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }

        [HttpPost("{id}/save-progress")]
        public async Task<IActionResult> SaveProgress(int id, [FromBody] FinalizeDispatchDto input, CancellationToken ct)
        {
            try
            {
                // Same call as Finalize with the flag set to true. The response carries only a
                // fixed message, never data from the service.
                await _service.FinalizeDispatchAsync(id, input, true, ct);
                return Ok(new { message = "پیشرفت با موفقیت ثبت شد." });
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }

        [HttpGet]
        public async Task<IActionResult> GetPagedList([FromQuery] CargoDispatchFilterDto filter, CancellationToken ct)
        {
            // No try/catch here, so a service exception does not become a 400 { message } body.
            var result = await _service.GetPagedListAsync(filter, ct);
            return Ok(result);
        }

        [HttpGet("{id}")]
        public async Task<IActionResult> GetById(int id, CancellationToken ct)
        {
            try
            {
                var result = await _service.GetByIdAsync(id, ct);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }

        /// <summary>
        /// DELETE on the bare id cancels a draft. Cancelling a finalized dispatch uses the separate
        /// {id}/finalized route, so the URL suffix decides which service method runs.
        /// </summary>
        [HttpDelete("{id}")]
        [RequirePermission("Trading:CargoDispatches:Draft:Delete")]
        public async Task<IActionResult> CancelDraft(int id, CancellationToken ct)
        {
            try
            {
                await _service.CancelDraftAsync(id, ct);
                return Ok(new { message = "پیش‌نویس با موفقیت لغو شد." });
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }

        /// <summary>
        /// Draft and final print counters are separate endpoints. Both return an empty 200 and let
        /// exceptions propagate.
        /// </summary>
        [HttpPost("{id}/increment-draft-print")]
        public async Task<IActionResult> IncrementDraftPrintCount(int id, CancellationToken ct)
        {
            await _service.IncrementDraftPrintCountAsync(id, ct);
            return Ok();
        }
        
        [HttpPost("{id}/increment-final-print")]
        public async Task<IActionResult> IncrementFinalPrintCount(int id, CancellationToken ct)
        {
            await _service.IncrementFinalPrintCountAsync(id, ct);
            return Ok();
        }

        /// <summary>
        /// Edits an already finalized dispatch through a PATCH with its own DTO. It is gated by
        /// Finalized:Edit, not the draft permission.
        /// </summary>
        [HttpPatch("{id}/update-finalized")]
        [RequirePermission("Trading:CargoDispatches:Finalized:Edit")]
        public async Task<IActionResult> UpdateFinalized(int id, [FromBody] UpdateFinalizedDispatchDto input, CancellationToken ct)
        {
            try
            {
                await _service.UpdateFinalizedDispatchAsync(id, input, ct);
                return Ok(new { message = "اطلاعات بارنامه با موفقیت بروزرسانی شد." });
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }
        
        [HttpDelete("{id}/finalized")]
        [RequirePermission("Trading:CargoDispatches:Finalized:Delete")]
        public async Task<IActionResult> CancelFinalized(int id, CancellationToken ct)
        {
            try
            {
                await _service.CancelFinalizedAsync(id, ct);
                return Ok(new { message = "بارنامه نهایی با موفقیت لغو شد." });
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }

        [HttpGet("daily-finalized-report")]
        public async Task<IActionResult> GetDailyFinalizedReport(CancellationToken ct)
        {
            var result = await _service.GetDailyFinalizedReportAsync(ct);
            return Ok(result);
        }

        /// <summary>
        /// Shares the Finalized:Edit permission with UpdateFinalized, so anyone allowed to edit a
        /// finalized dispatch can also revert it to draft.
        /// </summary>
        [HttpPost("{id}/revert-to-draft")]
        [RequirePermission("Trading:CargoDispatches:Finalized:Edit")]
        public async Task<IActionResult> RevertToDraft(int id, CancellationToken ct)
        {
            try
            {
                await _service.RevertToDraftAsync(id, ct);
                return Ok(new { message = "بارنامه با موفقیت به حالت پیش‌نویس بازگشت." });
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }

        /// <summary>
        /// Restoring is gated by Draft:Edit, not a finalized permission, even though RevertToDraft
        /// is the route that leaves the finalized state.
        /// </summary>
        [HttpPost("{id}/restore-draft")]
        [RequirePermission("Trading:CargoDispatches:Draft:Edit")]
        public async Task<IActionResult> RestoreDraft(int id, CancellationToken ct)
        {
            try
            {
                await _service.RestoreDraftAsync(id, ct);
                return Ok(new { message = "پیش‌نویس با موفقیت بازیابی شد و موجودی‌ها مجدداً در انبار رزرو گردید." });
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }

        /// <summary>
        /// The body binds as a bare JSON array of draft items, not a wrapper object. Success
        /// returns an empty 200.
        /// </summary>
        [HttpPost("{id}/add-items")]
        [RequirePermission("Trading:CargoDispatches:Draft:Edit")]
        public async Task<IActionResult> AddItemsToDraft(int id, [FromBody] List<DispatchDraftItemDto> items, CancellationToken ct)
        {
            try
            {
                await _service.AddItemsToDraftAsync(id, items, ct);
                return Ok();
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }
    }
}
