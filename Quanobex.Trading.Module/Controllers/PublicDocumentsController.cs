/*
 * Returns shared documents (sales invoices, cargo dispatches, daily invoices and freight payments)
 * that are looked up by a token in the route. The class has no Authorize or RequirePermission
 * attribute. Each action forwards the token to a service method and returns the result as 200. Any
 * exception is turned into a 400 whose body is { message } with the exception text.
 */
using Quanobex.Trading.Application.Interfaces;
using Microsoft.AspNetCore.Mvc;

namespace Quanobex.Trading.Module.Controllers;

[ApiController]
[Route("api/trading/public/documents")]
public class PublicDocumentsController : ControllerBase
{
    private readonly ICargoDispatchService _cargoDispatchService;
    private readonly ISalesInvoiceService _salesInvoiceService;

    /// <summary>
    /// Only the cargo-dispatch and sales-invoice services are injected here, while the driver
    /// service is resolved per action.
    /// </summary>
    public PublicDocumentsController(
        ICargoDispatchService cargoDispatchService, 
        ISalesInvoiceService salesInvoiceService)
    {
        _cargoDispatchService = cargoDispatchService;
        _salesInvoiceService = salesInvoiceService;
    }

    [HttpGet("sales-invoice/{token}")]
    public async Task<IActionResult> GetSalesInvoiceByToken(string token, CancellationToken ct)
    {
        try
        {
            var result = await _salesInvoiceService.GetPublicInvoiceByTokenAsync(token, ct);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpGet("cargo-dispatch/{token}")]
    public async Task<IActionResult> GetCargoDispatchByToken(string token, CancellationToken ct)
    {
        try
        {
            // The cargo-dispatch lookup calls a method named GetPublicInvoiceByTokenAsync on the
            // cargo-dispatch service, not on the sales-invoice service.
            var result = await _cargoDispatchService.GetPublicInvoiceByTokenAsync(token, ct);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpGet("daily-invoice/{token}")]
    public async Task<IActionResult> GetDailyInvoiceByToken(string token, CancellationToken ct)
    {
        try
        {
            // The daily invoice also comes from the sales-invoice service, through a separate
            // token method.
            var result = await _salesInvoiceService.GetPublicDailyInvoiceByTokenAsync(token, ct);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    /// <summary>
    /// With [FromServices] the driver service is resolved from the container only when this action
    /// runs, not in the constructor.
    /// </summary>
    [HttpGet("freight-payment/{token}")]
    public async Task<IActionResult> GetFreightPaymentByToken(
        [FromServices] Quanobex.Trading.Application.Interfaces.IDriverService driverService, 
        string token, 
        CancellationToken ct)
    {
        try
        {
            var result = await driverService.GetPublicFreightPaymentByTokenAsync(token, ct);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }
}
