/*
 * Serves reception dashboard data for one date through IReceptionDashboardService. The class needs
 * an authenticated caller with the Trading:ReceptionDashboard:View permission. It returns whatever
 * the service builds.
 */
using Microsoft.AspNetCore.Mvc;
using Quanobex.Shared.Kernel.Attributes;
using Quanobex.Trading.Application.DTOs.Dashboards.ReceptionDashboard;
using Quanobex.Trading.Application.Interfaces;

namespace Quanobex.Trading.Module.Controllers;

[ApiController]
[Route("api/trading/dashboards/reception")]
[Microsoft.AspNetCore.Authorization.Authorize]
[RequirePermission("Trading:ReceptionDashboard:View")]
public class ReceptionDashboardController : ControllerBase
{
    private readonly IReceptionDashboardService _service;

    public ReceptionDashboardController(IReceptionDashboardService service)
    {
        _service = service;
    }

    /// <summary>
    /// The date and the showAllProducts flag come from the query, and the flag defaults to false
    /// when omitted, so a caller gets the service's default product selection unless it asks for
    /// all products.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Get([FromQuery] DateTime date, [FromQuery] bool showAllProducts = false, CancellationToken ct = default)
    {
        var result = await _service.GetDashboardDataAsync(date, showAllProducts, ct);
        return Ok(result);
    }
}
