/*
 * Serves dispatch dashboard data at api/trading/dashboards/dispatch, passing optional minimum and
 * maximum grade query values to IDispatchDashboardService; the class-level permission covers its
 * one action.
 */
using Quanobex.Shared.Kernel.Attributes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Quanobex.Trading.Application.Interfaces;

namespace Quanobex.Trading.Module.Controllers;

[ApiController]
[Route("api/trading/dashboards/dispatch")]
[Authorize]
[RequirePermission("Trading:DispatchDashboard:View")]
public class DispatchDashboardController : ControllerBase
{
    private readonly IDispatchDashboardService _service;

    public DispatchDashboardController(IDispatchDashboardService service)
    {
        _service = service;
    }

    [HttpGet]
    public async Task<IActionResult> Get([FromQuery] decimal? minGrade, [FromQuery] decimal? maxGrade, CancellationToken ct)
    {
        // Both bounds are nullable and passed as given; any range check belongs to the service.
        var result = await _service.GetDashboardDataAsync(minGrade, maxGrade, ct);
        return Ok(result);
    }
}
