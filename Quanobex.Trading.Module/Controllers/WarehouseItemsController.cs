/*
 * Exposes the warehouse-item catalogue over HTTP as a thin layer. Each action passes its route id,
 * query-bound filter or body DTO straight to IWarehouseItemService with the request's cancellation
 * token, then answers 200. Paging, lookup and persistence all happen in the service.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Quanobex.Shared.Kernel.Attributes;
using Quanobex.Trading.Application.DTOs.Warehouse;
using Quanobex.Trading.Application.Interfaces;

namespace Quanobex.Trading.Module.Controllers;

/// <summary>
/// Warehouse-item catalogue. Trading:WarehouseItems:View covers list, get, create and update;
/// Delete adds Trading:WarehouseItems:Delete.
/// </summary>
[ApiController]
[Route("api/trading/warehouse-items")]
[Authorize]
[RequirePermission("Trading:WarehouseItems:View")]
public class WarehouseItemsController : ControllerBase {
    /// <summary>
    /// The injected service is the controller's only state, so every action's behaviour comes from
    /// it.
    /// </summary>
    private readonly IWarehouseItemService _service;

    public WarehouseItemsController(IWarehouseItemService service) {
        _service = service;
    }

    /// <summary>
    /// The filter's properties are bound from the query string, not from a body.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetPagedList([FromQuery] WarehouseItemFilterDto filter, CancellationToken ct) {
        var result = await _service.GetPagedListAsync(filter, ct);
        return Ok(result);
    }

    [HttpGet("{id}")]
    public async Task<IActionResult> GetById(int id, CancellationToken ct) {
        var result = await _service.GetByIdAsync(id, ct);
        return Ok(result);
    }

    /// <summary>
    /// Create and Update answer an empty 200, so the caller gets no id or item back and must read
    /// it through the list or get actions.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Create(CreateUpdateWarehouseItemDto input, CancellationToken ct) {
        await _service.CreateAsync(input, ct);
        return Ok();
    }

    [HttpPut("{id}")]
    public async Task<IActionResult> Update(int id, CreateUpdateWarehouseItemDto input, CancellationToken ct) {
        await _service.UpdateAsync(id, input, ct);
        return Ok();
    }

    /// <summary>
    /// The attribute here stacks on the class-level permission attribute for this action only.
    /// </summary>
    [HttpDelete("{id}")]
    [RequirePermission("Trading:WarehouseItems:Delete")]
    public async Task<IActionResult> Delete(int id, CancellationToken ct) {
        await _service.DeleteAsync(id, ct);
        return Ok();
    }
}
