/*
 * Lists a person's messenger entries, marks one as the default, and deletes one, all through
 * IPersonMessengerService. Only authentication is required. Read results are returned as the
 * service produces them, and the write actions return an empty 200.
 */
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Application.DTOs.Messengers;
using Microsoft.AspNetCore.Mvc;

namespace Quanobex.Trading.Module.Controllers;

[ApiController]
[Route("api/trading/person-messengers")]
[Microsoft.AspNetCore.Authorization.Authorize]
public class PersonMessengersController : ControllerBase
{
    private readonly IPersonMessengerService _service;

    public PersonMessengersController(IPersonMessengerService service)
    {
        _service = service;
    }

    [HttpGet("person/{personId}")]
    public async Task<IActionResult> GetByPersonId(int personId, CancellationToken ct)
    {
        var result = await _service.GetByPersonIdAsync(personId, ct);
        return Ok(result);
    }

    [HttpPatch("{id}/set-default")]
    public async Task<IActionResult> SetDefault(int id, CancellationToken ct)
    {
        // The route id names a messenger entry, and any clearing of the previous default is up to
        // SetDefaultAsync.
        await _service.SetDefaultAsync(id, ct);
        return Ok();
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(int id, CancellationToken ct)
    {
        await _service.DeleteAsync(id, ct);
        return Ok();
    }
}
