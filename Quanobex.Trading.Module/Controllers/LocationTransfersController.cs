/*
 * Exposes the location-transfer workflow over HTTP by forwarding route ids, query filters and
 * request bodies to ILocationTransferService and answering 200 OK. Transfers move through draft
 * actions (create, update, add items, cancel), then finalize, then receive, and a finalized
 * transfer can be edited or reverted to draft. Separate endpoints manage location sources and bump
 * draft and final print counters. All business rules and state checks live in the service. Only
 * AddItemsToDraft turns a thrown exception into a 400; every other action lets exceptions
 * propagate out.
 */
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Application.DTOs.LocationTransfers;
using Microsoft.AspNetCore.Mvc;
using Quanobex.Shared.Kernel.Attributes;

namespace Quanobex.Trading.Module.Controllers;

/// <summary>
/// Every action needs an authenticated caller and also carries the class-level View permission;
/// actions that declare their own RequirePermission carry that name as well.
/// </summary>
[ApiController]
[Route("api/trading/location-transfers")]
[Microsoft.AspNetCore.Authorization.Authorize]
[RequirePermission("Trading:LocationTransfers:View")]
public class LocationTransfersController : ControllerBase
{
    /// <summary>
    /// The service is supplied by dependency injection, and every action delegates to it.
    /// </summary>
    private readonly ILocationTransferService _service;

    public LocationTransfersController(ILocationTransferService service)
    {
        _service = service;
    }

    [HttpGet]
    public async Task<IActionResult> Get([FromQuery] LocationTransferFilterDto filter, CancellationToken ct)
    {
        // The filter is bound from the query string, and paging and filtering are done entirely by
        // the service.
        var result = await _service.GetPagedListAsync(filter, ct);
        return Ok(result);
    }

    [HttpGet("{id}")]
    public async Task<IActionResult> GetById(int id, CancellationToken ct)
    {
        var result = await _service.GetByIdAsync(id, ct);
        return Ok(result);
    }

    [HttpPost("draft")]
    [RequirePermission("Trading:LocationTransfers:Send")]
    public async Task<IActionResult> CreateDraft([FromBody] CreateTransferDraftDto input, CancellationToken ct)
    {
        var result = await _service.CreateDraftAsync(input, ct);
        return Ok(result);
    }

    [HttpPut("{id}/draft")]
    [RequirePermission("Trading:LocationTransfers:Send")]
    public async Task<IActionResult> UpdateDraft(int id, [FromBody] CreateTransferDraftDto input, CancellationToken ct)
    {
        // The update reuses the create DTO, and the route id selects which draft the service
        // overwrites.
        var result = await _service.UpdateDraftAsync(id, input, ct);
        return Ok(result);
    }

    [HttpPost("{id}/finalize")]
    [RequirePermission("Trading:LocationTransfers:Send")]
    public async Task<IActionResult> Finalize(int id, [FromBody] FinalizeTransferDto input, CancellationToken ct)
    {
        // Finalizing returns an empty 200, so a client must call GetById if it needs the resulting
        // state.
        await _service.FinalizeTransferAsync(id, input, ct);
        return Ok();
    }

    [HttpDelete("{id}/draft")]
    [RequirePermission("Trading:LocationTransfers:Send")]
    public async Task<IActionResult> CancelDraft(int id, CancellationToken ct)
    {
        // DELETE on the draft route cancels the draft; what is removed or kept is decided by
        // CancelDraftAsync.
        await _service.CancelDraftAsync(id, ct);
        return Ok();
    }

    [HttpPost("{id}/receive")]
    [RequirePermission("Trading:LocationTransfers:Receive")]
    public async Task<IActionResult> Receive(int id, [FromBody] ReceiveTransferDto input, CancellationToken ct)
    {
        await _service.ReceiveTransferAsync(id, input, ct);
        return Ok();
    }

    // ---------------- Location Sources ----------------

    [HttpGet("sources")]
    [RequirePermission("Trading:LocationSources:Manage,Trading:LocationTransfers:Send")]
    public async Task<IActionResult> GetSources([FromQuery] LocationSourceGroupFilterDto filter, CancellationToken ct)
    {
        // The permission is given as one comma-separated string of two names, and the attribute
        // interprets that list.
        var result = await _service.GetLocationSourcesAsync(filter, ct);
        return Ok(result);
    }

    [HttpPost("sources")]
    [RequirePermission("Trading:LocationSources:Manage")]
    public async Task<IActionResult> AssignSource([FromBody] AssignLocationSourceDto input, CancellationToken ct)
    {
        await _service.AssignSourceToLocationAsync(input, ct);
        return Ok();
    }

    [HttpDelete("sources/{id}")]
    [RequirePermission("Trading:LocationSources:Manage")]
    public async Task<IActionResult> RemoveSource(int id, CancellationToken ct)
    {
        // This id comes from sources/{id} and identifies a source entry, not a transfer.
        await _service.RemoveSourceFromLocationAsync(id, ct);
        return Ok();
    }

    [HttpPatch("{id}/update-finalized")]
    [RequirePermission("Trading:LocationTransfers:Finalized:Edit")]
    public async Task<IActionResult> UpdateFinalized(int id, [FromBody] UpdateFinalizedTransferDto input, CancellationToken ct)
    {
        // Editing a finalized transfer needs the separate Finalized:Edit permission, which
        // RevertToDraft shares.
        await _service.UpdateFinalizedTransferAsync(id, input, ct);
        return Ok();
    }

    [HttpPost("{id}/revert-to-draft")]
    [RequirePermission("Trading:LocationTransfers:Finalized:Edit")]
    public async Task<IActionResult> RevertToDraft(int id, CancellationToken ct)
    {
        await _service.RevertToDraftAsync(id, ct);
        return Ok();
    }

    [HttpPost("{id}/increment-draft-print")]
    public async Task<IActionResult> IncrementDraftPrint(int id, CancellationToken ct)
    {
        // Both print-counter endpoints declare no permission beyond the class-level one.
        await _service.IncrementDraftPrintCountAsync(id, ct);
        return Ok();
    }

    [HttpPost("{id}/increment-final-print")]
    public async Task<IActionResult> IncrementFinalPrint(int id, CancellationToken ct)
    {
        await _service.IncrementFinalPrintCountAsync(id, ct);
        return Ok();
    }

    [HttpPost("{id}/add-items")]
    [RequirePermission("Trading:LocationTransfers:Send")]
    public async Task<IActionResult> AddItemsToDraft(int id, [FromBody] List<TransferDraftItemDto> items, CancellationToken ct)
    {
        // Any exception from the service becomes a 400 whose body is { message } holding the
        // exception text, instead of propagating.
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
