/*
 * Exposes read-only GET endpoints under api/trading/settings, one per area of the trading module,
 * each returning a settings object from the injected settings service in a 200 response. None of
 * them takes input besides the request's cancellation token, so every call is a plain fetch with
 * no filtering here. Access needs only an authenticated user; unlike the sync and warehouse issue
 * controllers, no permission attribute is attached. Service exceptions are not caught and reach
 * the host's exception handling.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Quanobex.Trading.Application.Interfaces;

namespace Quanobex.Trading.Module.Controllers;

[ApiController]
[Route("api/trading/settings")]
[Authorize]
public class TradingSettingsController : ControllerBase {
    /// <summary>
    /// Sole dependency; each action maps to exactly one getter on it.
    /// </summary>
    private readonly ITradingSettingsService _settingsService;

    public TradingSettingsController(ITradingSettingsService settingsService) {
        _settingsService = settingsService;
    }

    [HttpGet("products")]
    public async Task<IActionResult> GetProductSettings(CancellationToken ct) {
        // The token is bound to the request's abort signal, so a client that disconnects can
        // cancel the service read.
        return Ok(await _settingsService.GetProductSettingsAsync(ct));
    }

    [HttpGet("system")]
    public async Task<IActionResult> GetSystemSettings(CancellationToken ct) {
        return Ok(await _settingsService.GetSystemSettingsAsync(ct));
    }

    [HttpGet("cargo-reception")]
    public async Task<IActionResult> GetCargoReceptionSettings(CancellationToken ct) {
        return Ok(await _settingsService.GetCargoReceptionSettingsAsync(ct));
    }

    [HttpGet("sales-invoice")]
    public async Task<IActionResult> GetSalesInvoiceSettings(CancellationToken ct) {
        return Ok(await _settingsService.GetSalesInvoiceSettingsAsync(ct));
    }

    [HttpGet("shippers")]
    public async Task<IActionResult> GetShipperSettings(CancellationToken ct) {
        return Ok(await _settingsService.GetShipperSettingsAsync(ct));
    }

    [HttpGet("customers")]
    public async Task<IActionResult> GetCustomerSettings(CancellationToken ct) {
        return Ok(await _settingsService.GetCustomerSettingsAsync(ct));
    }

    [HttpGet("drivers")]
    public async Task<IActionResult> GetDriverSettings(CancellationToken ct) {
        return Ok(await _settingsService.GetDriverSettingsAsync(ct));
    }

    [HttpGet("cargo-dispatch")]
    public async Task<IActionResult> GetCargoDispatchSettings(CancellationToken ct) {
        return Ok(await _settingsService.GetCargoDispatchSettingsAsync(ct));
    }

    [HttpGet("warehouse-inbounds")]
    public async Task<IActionResult> GetWarehouseInboundSettings(CancellationToken ct) {
        return Ok(await _settingsService.GetWarehouseInboundSettingsAsync(ct));
    }

    [HttpGet("warehouse-issues")]
    public async Task<IActionResult> GetWarehouseIssueSettings(CancellationToken ct) {
        return Ok(await _settingsService.GetWarehouseIssueSettingsAsync(ct));
    }

    [HttpGet("location-transfers")]
    public async Task<IActionResult> GetLocationTransferSettings(CancellationToken ct) {
        return Ok(await _settingsService.GetLocationTransferSettingsAsync(ct));
    }

    [HttpGet("finance")]
    public async Task<IActionResult> GetFinanceSettings(CancellationToken ct) {
        // Route segments and service getters pair one to one, so adding a settings group means
        // adding a new action here plus a new getter on the service.
        return Ok(await _settingsService.GetFinanceSettingsAsync(ct));
    }

    [HttpGet("advance-contracts")]
    public async Task<IActionResult> GetAdvanceContractSettings(CancellationToken ct) {
        return Ok(await _settingsService.GetAdvanceContractSettingsAsync(ct));
    }
}
