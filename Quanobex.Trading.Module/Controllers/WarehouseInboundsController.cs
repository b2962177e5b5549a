/*
 * Exposes warehouse inbound records over HTTP. Each action passes its route id, body or query
 * values and the request's cancellation token straight to the injected service, and answers 200 OK
 * with the service result, or with no body for writes. Nothing here validates input or catches
 * errors, so any exception from the service reaches the ASP.NET Core pipeline unchanged.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Quanobex.Shared.Kernel.Attributes;
using Quanobex.Trading.Application.DTOs.Warehouse;
using Quanobex.Trading.Application.Interfaces;

namespace Quanobex.Trading.Module.Controllers;

/// <summary>
/// Trading:WarehouseInbounds:View is the only permission checked for Create, list, get and
/// available-items. Update, document updates and Delete add their own permission.
/// </summary>
[ApiController]
[Route("api/trading/warehouse-inbounds")]
[Authorize]
[RequirePermission("Trading:WarehouseInbounds:View")]
public class WarehouseInboundsController : ControllerBase {
    private readonly IWarehouseInboundService _service;

    public WarehouseInboundsController(IWarehouseInboundService service) {
        _service = service;
    }

    [HttpPost]
    public async Task<IActionResult> Create(CreateWarehouseInboundDto input, CancellationToken ct) {
        var result = await _service.CreateAsync(input, ct);
        return Ok(result);
    }

    [HttpGet]
    public async Task<IActionResult> GetPagedList([FromQuery] WarehouseInboundFilterDto filter, CancellationToken ct) {
        var result = await _service.GetPagedListAsync(filter, ct);
        return Ok(result);
    }

    /// <summary>
    /// The route has no int constraint, so a non-numeric id fails model binding and [ApiController]
    /// answers 400 before the action runs.
    /// </summary>
    [HttpGet("{id}")]
    public async Task<IActionResult> GetById(int id, CancellationToken ct) {
        var result = await _service.GetByIdAsync(id, ct);
        return Ok(result);
    }

    [HttpPut("{id}")]
    [RequirePermission("Trading:WarehouseInbounds:Edit")]
    public async Task<IActionResult> Update(int id, CreateWarehouseInboundDto input, CancellationToken ct) {
        await _service.UpdateAsync(id, input, ct);
        return Ok();
    }

    [HttpDelete("{id}")]
    [RequirePermission("Trading:WarehouseInbounds:Delete")]
    public async Task<IActionResult> Delete(int id, CancellationToken ct) {
        await _service.DeleteAsync(id, ct);
        return Ok();
    }

    [HttpPatch("{id}/documents")]
    [RequirePermission("Trading:WarehouseInbounds:Edit")]
    public async Task<IActionResult> UpdateDocuments(int id, [FromBody] List<string> urls, CancellationToken ct) {
        await _service.UpdateDocumentsAsync(id, urls, ct);
        return Ok();
    }

    [HttpGet("available-items")]
    public async Task<IActionResult> GetAvailableItems([FromQuery] int? warehouseItemId, CancellationToken ct) {
        // warehouseItemId is null when the query string omits it, and that null goes to the
        // service unchanged.
        var result = await _service.GetAvailableItemsAsync(warehouseItemId, ct);
        return Ok(result);
    }
}
