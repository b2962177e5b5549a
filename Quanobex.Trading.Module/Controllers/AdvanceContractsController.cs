/*
 * Exposes HTTP endpoints under api/trading/advance-contracts that hand each request straight to
 * the injected advance-contract service and wrap the outcome in a 200 response. Reads return the
 * service result as the body, while writes and the PATCH actions return an empty 200. Every action
 * requires an authenticated caller and carries the class-level view permission attribute. Create,
 * update and delete add an edit or delete permission attribute on top. Exceptions from the service
 * are not caught here, so they reach whatever error handling the host configures.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Quanobex.Shared.Kernel.Attributes;
using Quanobex.Trading.Application.DTOs.AdvanceContracts;
using Quanobex.Trading.Application.Interfaces;

namespace Quanobex.Trading.Module.Controllers;

[ApiController]
[Route("api/trading/advance-contracts")]
[Authorize]
[RequirePermission("Trading:AdvanceContracts:View")]
public class AdvanceContractsController : ControllerBase
{
    /// <summary>
    /// The only dependency. The controller keeps no other state, so every rule about advance
    /// contracts lives behind this interface.
    /// </summary>
    private readonly IAdvanceContractService _service;
    public AdvanceContractsController(IAdvanceContractService service) => _service = service;

    [HttpGet]
    public async Task<IActionResult> GetPagedList([FromQuery] AdvanceContractFilterDto filter, CancellationToken ct)
    {
        // Paging and filter values come from the query string, bound into the filter DTO by name.
        var result = await _service.GetPagedListAsync(filter, ct);
        return Ok(result);
    }

    [HttpGet("{id}")]
    public async Task<IActionResult> GetById(int id, CancellationToken ct)
    {
        // The id comes from the route segment. The controller adds no not-found handling of its
        // own.
        var result = await _service.GetByIdAsync(id, ct);
        return Ok(result);
    }

    [HttpPost]
    [RequirePermission("Trading:AdvanceContracts:Edit")]
    public async Task<IActionResult> Create(CreateUpdateAdvanceContractDto input, CancellationToken ct)
    {
        // The DTO is bound from the JSON body by ApiController conventions, and model validation
        // errors are rejected before this line runs.
        var result = await _service.CreateAsync(input, ct);
        return Ok(result);
    }

    [HttpPut("{id}")]
    [RequirePermission("Trading:AdvanceContracts:Edit")]
    public async Task<IActionResult> Update(int id, CreateUpdateAdvanceContractDto input, CancellationToken ct)
    {
        // The same DTO type serves create and update. The target comes from the route id rather
        // than from the body.
        await _service.UpdateAsync(id, input, ct);
        return Ok();
    }

    [HttpDelete("{id}")]
    [RequirePermission("Trading:AdvanceContracts:Delete")]
    public async Task<IActionResult> Delete(int id, CancellationToken ct)
    {
        // The controller returns an empty 200 as soon as the service call completes without
        // throwing.
        await _service.DeleteAsync(id, ct);
        return Ok();
    }

    [HttpPatch("{id}/documents")]
    public async Task<IActionResult> UpdateDocuments(int id, [FromBody] List<string> urls, CancellationToken ct)
    {
        // The body must be a JSON array of strings, and the whole list is passed to the service in
        // one call.
        await _service.UpdateDocumentsAsync(id, urls, ct);
        return Ok();
    }

    [HttpPatch("{id}/status")]
    public async Task<IActionResult> UpdateStatus(int id, [FromQuery] int statusId, CancellationToken ct)
    {
        // statusId is read from the query string, not the body. For example, PATCH
        // .../7/status?statusId=3 passes id 7 and statusId 3.
        await _service.UpdateStatusAsync(id, statusId, ct);
        return Ok();
    }

    [HttpPatch("{id}/link-finance/{trxId}")]
    public async Task<IActionResult> LinkFinance(int id, int trxId, CancellationToken ct)
    {
        // Both ids come from the route. For example, .../12/link-finance/40 passes contract 12 and
        // transaction 40.
        await _service.LinkFinancialTransactionAsync(id, trxId, ct);
        return Ok();
    }

    [HttpPatch("{id}/link-warehouse/{issueId}")]
    public async Task<IActionResult> LinkWarehouse(int id, int issueId, CancellationToken ct)
    {
        // This mirrors LinkFinance, but the second route id is passed as a warehouse issue id.
        await _service.LinkWarehouseIssueAsync(id, issueId, ct);
        return Ok();
    }
}
