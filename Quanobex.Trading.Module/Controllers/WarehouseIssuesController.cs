/*
 * Handles creating, listing, reading, updating, deleting and print counting of warehouse issues
 * under api/trading/warehouse-issues through the injected service. Every action carries the
 * class-level view permission attribute. Update, document changes and delete each carry an extra
 * permission attribute, while create carries only the view one. Update, document and delete
 * actions return an empty 200, and all errors are left to the host.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Quanobex.Shared.Kernel.Attributes;
using Quanobex.Trading.Application.DTOs.Warehouse;
using Quanobex.Trading.Application.Interfaces;

namespace Quanobex.Trading.Module.Controllers;

[ApiController]
[Route("api/trading/warehouse-issues")]
[Authorize]
[RequirePermission("Trading:WarehouseIssues:View")]
public class WarehouseIssuesController : ControllerBase {
    private readonly IWarehouseIssueService _service;

    public WarehouseIssuesController(IWarehouseIssueService service) {
        _service = service;
    }

    [HttpPost]
    public async Task<IActionResult> Create(CreateWarehouseIssueDto input, CancellationToken ct) {
        var result = await _service.CreateAsync(input, ct);
        return Ok(result);
    }

    [HttpGet]
    public async Task<IActionResult> GetPagedList([FromQuery] WarehouseIssueFilterDto filter, CancellationToken ct) {
        var result = await _service.GetPagedListAsync(filter, ct);
        return Ok(result);
    }

    [HttpPost("{id}/increment-print")]
    public async Task<IActionResult> IncrementPrintCount(int id, CancellationToken ct) {
        await _service.IncrementPrintCountAsync(id, ct);
        return Ok();
    }

    [HttpGet("{id}")]
    public async Task<IActionResult> GetById(int id, CancellationToken ct) {
        var result = await _service.GetByIdAsync(id, ct);
        return Ok(result);
    }

    [HttpPut("{id}")]
    [RequirePermission("Trading:WarehouseIssues:Edit")]
    public async Task<IActionResult> Update(int id, CreateWarehouseIssueDto input, CancellationToken ct) {
        await _service.UpdateAsync(id, input, ct);
        return Ok();
    }

    [HttpPatch("{id}/documents")]
    [RequirePermission("Trading:WarehouseIssues:Documents:Edit")]
    public async Task<IActionResult> UpdateDocuments(int id, [FromBody] List<string> urls, CancellationToken ct) {
        await _service.UpdateDocumentsAsync(id, urls, ct);
        return Ok();
    }

    [HttpDelete("{id}")]
    [RequirePermission("Trading:WarehouseIssues:Delete")]
    public async Task<IActionResult> Delete(int id, CancellationToken ct) {
        await _service.DeleteAsync(id, ct);
        return Ok();
    }
}
