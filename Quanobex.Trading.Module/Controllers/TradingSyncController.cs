/*
 * Lets callers start a full base-data sync, queue a background sync, and read pending records and
 * sync status, all through the injected sync service. The two POST actions turn any exception into
 * an error body carrying its message: a 500 for the foreground sync and a 400 for the background
 * trigger. The two GET actions let exceptions propagate.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Quanobex.Shared.Kernel.Attributes;
using Quanobex.Trading.Application.Interfaces;

namespace Quanobex.Trading.Module.Controllers;

[ApiController]
[Route("api/trading/sync")]
[Authorize]
[RequirePermission("Trading:Sync:View")]
public class TradingSyncController : ControllerBase {
    private readonly ITradingSyncService _syncService;

    public TradingSyncController(ITradingSyncService syncService) {
        _syncService = syncService;
    }

    [HttpPost("sync-base-data")]
    public async Task<IActionResult> SyncBaseData([FromQuery] bool includeCheques = false, CancellationToken cancellationToken = default) {
        try {
            // The call is awaited in full, so the response comes only after the sync ends. A
            // client abort cancels the token, and the resulting exception lands in the 500 branch.
            await _syncService.SyncBaseDataAsync(includeCheques, cancellationToken);
            return Ok(new { Message = "همگام‌سازی داده‌های پایه با موفقیت انجام شد." });
        } catch (Exception ex) {
            return StatusCode(500, new { Message = "خطا در همگام‌سازی", Error = ex.Message });
        }
    }

    [HttpPost("trigger-background")]
    public async Task<IActionResult> TriggerBackground([FromQuery] bool onlyEdited = false) {
        try {
            await _syncService.TriggerBackgroundSyncAsync(onlyEdited);
            return Ok(new { Message = "عملیات همگام‌سازی در پس‌زمینه آغاز شد." });
        } catch (Exception ex) {
            return BadRequest(new { ex.Message });
        }
    }

    [HttpGet("pending-records")]
    public async Task<IActionResult> GetPendingRecords([FromQuery] Quanobex.Shared.Application.DTOs.BaseFilterDto filter, CancellationToken ct) {
        var result = await _syncService.GetPendingRecordsAsync(filter, ct);
        return Ok(result);
    }

    [HttpGet("status")]
    public async Task<IActionResult> GetSyncStatus() {
        var result = await _syncService.GetSyncStatusAsync();
        return Ok(result);
    }
}
