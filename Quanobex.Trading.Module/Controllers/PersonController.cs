/*
 * Handles person updates and legacy-balance lookups through IPersonService. Setting the national
 * code catches failures and reports them as a 400 with the exception text. The two legacy
 * endpoints look up a person by a legacy id and return the difference and the statement for
 * entries the service treats as unsynced. Both legacy endpoints carry a four-name permission list.
 */
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Application.DTOs.Persons;
using Microsoft.AspNetCore.Mvc;
using Quanobex.Shared.Kernel.Attributes;

namespace Quanobex.Trading.Module.Controllers;

[ApiController]
[Route("api/trading/persons")]
[Microsoft.AspNetCore.Authorization.Authorize]
public class PersonController : ControllerBase
{
    private readonly IPersonService _service;

    public PersonController(IPersonService service)
    {
        _service = service;
    }

    [HttpPatch("{id}/national-code")]
    public async Task<IActionResult> UpdateNationalCode(int id, [FromBody] UpdatePersonNationalCodeDto input, CancellationToken ct)
    {
        // Any exception becomes a 400 whose body is { message }, and success returns a fixed
        // Persian confirmation in the same shape.
        try
        {
            await _service.UpdateNationalCodeAsync(id, input, ct);
            return Ok(new { message = "کد ملی با موفقیت ثبت شد." });
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    /// <summary>
    /// These routes take a legacy id, not the person id used by the national-code route.
    /// </summary>
    [HttpGet("legacy/{legacyId}/unsynced-balance-diff")]
    [RequirePermission("Trading:Pos:View,Trading:SingleSale:View,Trading:Pos:Balance:View,Trading:Finance:View")]
    public async Task<IActionResult> GetUnsyncedBalanceDiff(int legacyId, CancellationToken ct)
    {
        var diff = await _service.GetUnsyncedBalanceDifferenceAsync(legacyId, ct);
        // The value is wrapped in an anonymous object, so the JSON body is { diff: value } rather
        // than a bare value.
        return Ok(new { diff });
    }

    [HttpGet("legacy/{legacyId}/unsynced-statement")]
    [RequirePermission("Trading:Pos:View,Trading:SingleSale:View,Trading:Pos:Balance:View,Trading:Finance:View")]
    public async Task<IActionResult> GetUnsyncedStatement(int legacyId, CancellationToken ct)
    {
        var result = await _service.GetUnsyncedStatementAsync(legacyId, ct);
        return Ok(result);
    }
}
