/*
 * Provides list, create, update and delete of a person's bank accounts by passing the request to
 * IPersonBankAccountService. The class requires an authenticated caller and declares no
 * RequirePermission attributes. Listing and creation are scoped by person id in the route, while
 * update and delete address a single account by its own id.
 */
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Application.DTOs.BankAccounts;
using Microsoft.AspNetCore.Mvc;

namespace Quanobex.Trading.Module.Controllers;

[ApiController]
[Route("api/trading/person-bank-accounts")]
[Microsoft.AspNetCore.Authorization.Authorize]
public class PersonBankAccountsController : ControllerBase
{
    private readonly IPersonBankAccountService _service;

    public PersonBankAccountsController(IPersonBankAccountService service)
    {
        _service = service;
    }

    [HttpGet("person/{personId}")]
    public async Task<IActionResult> GetByPersonId(int personId, [FromQuery] PersonBankAccountFilterDto filter, CancellationToken ct)
    {
        // The route personId overwrites any PersonId sent in the query, so the URL alone decides
        // whose accounts are listed.
        filter.PersonId = personId;
        var result = await _service.GetPagedListAsync(filter, ct);
        return Ok(result);
    }

    [HttpPost("person/{personId}")]
    public async Task<IActionResult> Create(int personId, [FromBody] PersonBankAccountDto input, CancellationToken ct)
    {
        await _service.CreateAsync(personId, input, ct);
        return Ok();
    }

    [HttpPut("{accountId}")]
    public async Task<IActionResult> Update(int accountId, [FromBody] PersonBankAccountDto input, CancellationToken ct)
    {
        // Update and delete take the account id only, and the service resolves which person owns
        // it.
        await _service.UpdateAsync(accountId, input, ct);
        return Ok();
    }

    [HttpDelete("{accountId}")]
    public async Task<IActionResult> Delete(int accountId, CancellationToken ct)
    {
        await _service.DeleteAsync(accountId, ct);
        return Ok();
    }
}
