/*
 * Serves read-only GET endpoints under api/trading/lookups to any authenticated caller. Each
 * endpoint passes its query or route values and the request's cancellation token straight to one
 * method of the injected lookup service, and returns that method's result in a 200 response.
 * Endpoints with a term parameter run searches, while those without one return fixed lists such as
 * banks or vehicle types. The controller holds no state besides the service and catches nothing,
 * so a failure in the service reaches the host's exception handling rather than becoming a
 * response here.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Quanobex.Trading.Application.Interfaces;

namespace Quanobex.Trading.Module.Controllers;

[ApiController]
[Route("api/trading/lookups")]
[Authorize]
public class TradingLookupsController : ControllerBase {
    /// <summary>
    /// Sole dependency. Every action delegates to it, so changing how a lookup behaves means
    /// changing the service, not this controller.
    /// </summary>
    private readonly ITradingLookupService _lookupService;

    public TradingLookupsController(ITradingLookupService lookupService) {
        _lookupService = lookupService;
    }

    [HttpGet("shipper-sources")]
    public async Task<IActionResult> GetShipperSources([FromQuery] string? term, CancellationToken ct) {
        // A missing term and an empty ?term= both reach the service as null, because MVC binding
        // turns empty strings into null by default.
        return Ok(await _lookupService.SearchShipperSourcesAsync(term, ct));
    }

    [HttpGet("shippers-and-sources")]
    public async Task<IActionResult> GetShippersAndSources([FromQuery] string? term, CancellationToken ct) {
        return Ok(await _lookupService.SearchShippersAndSourcesAsync(term, ct));
    }

    [HttpGet("persons")]
    public async Task<IActionResult> GetPersons([FromQuery] string? term, CancellationToken ct) {
        return Ok(await _lookupService.SearchPersonsAsync(term, ct));
    }

    [HttpGet("drivers")]
    public async Task<IActionResult> GetDrivers([FromQuery] string? term, [FromQuery] bool? isIncoming, [FromQuery] bool? isOutgoing, [FromQuery] int? vehicleTypeId, CancellationToken ct) {
        return Ok(await _lookupService.SearchDriversAsync(term, isIncoming, isOutgoing, vehicleTypeId, ct));
    }

    [HttpGet("vehicles")]
    public async Task<IActionResult> GetVehicles([FromQuery] string? term, CancellationToken ct) {
        return Ok(await _lookupService.SearchVehiclesAsync(term, ct));
    }

    [HttpGet("products")]
    public async Task<IActionResult> GetProducts([FromQuery] string? term, CancellationToken ct) {
        return Ok(await _lookupService.SearchProductsAsync(term, ct));
    }

    [HttpGet("packaging-types")]
    public async Task<IActionResult> GetPackagingTypes(CancellationToken ct) {
        return Ok(await _lookupService.GetPackagingTypesAsync(ct));
    }

    [HttpGet("banks")]
    public async Task<IActionResult> GetBanks(CancellationToken ct) {
        return Ok(await _lookupService.GetBanksAsync(ct));
    }

    [HttpGet("persons-with-mobile")]
    public async Task<IActionResult> GetPersonsWithMobile([FromQuery] string? term, CancellationToken ct) {
        return Ok(await _lookupService.SearchPersonsWithMobileAsync(term, ct));
    }

    [HttpGet("customers-with-mobile")]
    public async Task<IActionResult> GetCustomersWithMobile([FromQuery] string? term, CancellationToken ct) {
        return Ok(await _lookupService.SearchCustomersWithMobileAsync(term, ct));
    }

    [HttpGet("customers")]
    public async Task<IActionResult> GetCustomers([FromQuery] string? term, [FromQuery] bool forFilter = false, CancellationToken ct = default) {
        return Ok(await _lookupService.SearchCustomersAsync(term, forFilter, ct));
    }

    [HttpGet("warehouse-items")]
    public async Task<IActionResult> GetWarehouseItems([FromQuery] string? term, CancellationToken ct) {
        return Ok(await _lookupService.SearchWarehouseItemsAsync(term, ct));
    }

    [HttpGet("customers-by-alias")]
    public async Task<IActionResult> GetCustomersByAlias([FromQuery] string? term, CancellationToken ct) {
        return Ok(await _lookupService.SearchCustomersByAliasAsync(term, ct));
    }

    [HttpGet("sources-and-non-shippers")]
    public async Task<IActionResult> GetSourcesAndNonShippers([FromQuery] string? term, CancellationToken ct) {
        return Ok(await _lookupService.SearchAllSourcesAndNonShippersAsync(term, ct));
    }

    [HttpGet("financial-parties")]
    public async Task<IActionResult> GetFinancialParties([FromQuery] string? term, [FromQuery] bool forFilter = false, CancellationToken ct = default) {
        return Ok(await _lookupService.SearchFinancialPartiesAsync(term, forFilter, ct));
    }

    [HttpGet("invoice-assignees")]
    public async Task<IActionResult> GetInvoiceAssignees([FromQuery] string? term, CancellationToken ct = default) {
        // Here ct has a default even though nothing before it is optional; binding supplies the
        // real token regardless.
        return Ok(await _lookupService.SearchInvoiceAssigneesAsync(term, ct));
    }

    [HttpGet("vehicle-types")]
    public async Task<IActionResult> GetVehicleTypes(CancellationToken ct) {
        return Ok(await _lookupService.GetVehicleTypesAsync(ct));
    }

    [HttpGet("system-bank-accounts")]
    public async Task<IActionResult> GetSystemBankAccounts(CancellationToken ct) {
        return Ok(await _lookupService.GetSystemBankAccountsAsync(ct));
    }

    [HttpGet("available-cheques")]
    public async Task<IActionResult> GetAvailableCheques([FromQuery] string? term, CancellationToken ct) {
        return Ok(await _lookupService.SearchAvailableChequesAsync(term, ct));
    }

    [HttpGet("transaction-types")]
    public async Task<IActionResult> GetTransactionTypes(CancellationToken ct) {
        return Ok(await _lookupService.GetTransactionTypesAsync(ct));
    }

    [HttpGet("transaction-fee-rules")]
    public async Task<IActionResult> GetTransactionFeeRules(CancellationToken ct) {
        return Ok(await _lookupService.GetBankTransactionFeeRulesAsync(ct));
    }

    [HttpGet("person-messengers/{personId}")]
    public async Task<IActionResult> GetPersonMessengers(int personId, CancellationToken ct) {
        return Ok(await _lookupService.GetPersonMessengersAsync(personId, ct));
    }

    [HttpGet("customer-categories")]
    public async Task<IActionResult> GetCustomerCategories(CancellationToken ct) {
        return Ok(await _lookupService.GetCustomerCategoriesAsync(ct));
    }
}
