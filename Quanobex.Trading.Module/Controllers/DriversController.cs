/*
 * Handles drivers, their links to shippers and driver freight-payment requests under
 * api/trading/drivers, forwarding every request to the injected IDriverService. Driver actions
 * bind the route id with body or query DTOs, while the freight-payment actions form a draft,
 * submit, approve or approve-without-payment, then pay sequence, each a separate POST on the
 * request id. The controller checks no state, so which step may follow which is left to the
 * service. Only the submit, approve and pay actions catch exceptions and return a 400 with the
 * message; the rest let them propagate.
 */
using Quanobex.Shared.Kernel.Attributes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Quanobex.Trading.Application.DTOs.Drivers;
using Quanobex.Trading.Application.Interfaces;

namespace Quanobex.Trading.Module.Controllers;

[ApiController]
[Route("api/trading/drivers")]
[Authorize]
public class DriversController : ControllerBase
{
    private readonly IDriverService _service;

    public DriversController(IDriverService service)
    {
        _service = service;
    }


    [HttpGet]
    [RequirePermission("Trading:Drivers:View")]
    public async Task<IActionResult> Get([FromQuery] DriverFilterDto filter, CancellationToken ct)
    {
        var result = await _service.GetPagedListAsync(filter, ct);
        return Ok(result);
    }

    [HttpGet("{id}")]
    [RequirePermission("Trading:Drivers:View")]
    public async Task<IActionResult> GetById(int id, CancellationToken ct)
    {
        // No try/catch here, so a failed lookup surfaces as whatever the service throws rather
        // than a 400 from this action.
        var result = await _service.GetByIdAsync(id, ct);
        return Ok(result);
    }

    [HttpPost]
    [RequirePermission("Trading:Drivers:View,Trading:CargoReceptions:View,Trading:CargoDispatches:View")]
    public async Task<IActionResult> Create([FromBody] CreateUpdateDriverDto input, CancellationToken ct)
    {
        var id = await _service.CreateAsync(input, ct);
        // Returns the new driver's id with a short fixed confirmation text.
        return Ok(new { id, message = "ثبت شد" });
    }

    [HttpPut("{id}")]
    [RequirePermission("Trading:Drivers:View")]
    public async Task<IActionResult> Update(int id, [FromBody] CreateUpdateDriverDto input, CancellationToken ct)
    {
        // Success returns an empty 200; the DTO is the same type used for creation.
        await _service.UpdateAsync(id, input, ct);
        return Ok();
    }

    [HttpDelete("{id}")]
    [RequirePermission("Trading:Persons:Delete")]
    public async Task<IActionResult> Delete(int id, CancellationToken ct)
    {
        await _service.DeleteAsync(id, ct);
        return Ok();
    }

    [HttpGet("{id}/shippers")]
    [RequirePermission("Trading:Drivers:View")]
    public async Task<IActionResult> GetShippers(int id, [FromQuery] DriverShipperFilterDto filter, CancellationToken ct)
    {
        // The route id replaces any DriverId given in the query, scoping the shipper list to this
        // driver.
        filter.DriverId = id;
        var result = await _service.GetRelatedShippersAsync(filter, ct);
        return Ok(result);
    }

    [HttpPost("{id}/shippers/{shipperId}")]
    [RequirePermission("Trading:Drivers:View")]
    public async Task<IActionResult> AssignShipper(int id, int shipperId, CancellationToken ct)
    {
        // Both ids come from the route, so no body is read for an assignment.
        await _service.AssignShipperAsync(id, shipperId, ct);
        return Ok();
    }

    [HttpDelete("{id}/shippers/{shipperId}")]
    [RequirePermission("Trading:Drivers:View")]
    public async Task<IActionResult> UnassignShipper(int id, int shipperId, CancellationToken ct)
    {
        await _service.UnassignShipperAsync(id, shipperId, ct);
        return Ok();
    }

    [HttpGet("{id}/active-shippers")]
    [RequirePermission("Trading:Drivers:View,Trading:CargoReceptions:View,Trading:FreightPayments:View")]
    public async Task<IActionResult> GetActiveShippers(int id, CancellationToken ct)
    {
        // The key list includes cargo reception and freight-payment keys besides the driver one;
        // how the list is matched is defined by RequirePermission.
        var result = await _service.GetActiveShippersAsync(id, ct);
        return Ok(result);
    }

    [HttpPost("{id}/temporary-shippers")]
    [RequirePermission("Trading:Drivers:View,Trading:CargoReceptions:View")]
    public async Task<IActionResult> SaveTemporaryShippers(int id, [FromBody] SaveTemporaryShippersDto input, CancellationToken ct)
    {
        // The driver id and the DTO are passed together; whether the temporary set is replaced or
        // extended is decided by the service.
        await _service.SaveTemporaryShippersAsync(id, input, ct);
        return Ok();
    }

    // --- Driver Freight Payments ---

    [HttpGet("freight-payments")]
    [RequirePermission("Trading:FreightPayments:View")]
    public async Task<IActionResult> GetFreightPayments([FromQuery] FreightPaymentRequestFilterDto filter, CancellationToken ct)
    {
        // The literal segment freight-payments outranks the {id} parameter in route matching, so
        // GET api/trading/drivers/freight-payments reaches this action and not GetById.
        var result = await _service.GetFreightPaymentsAsync(filter, ct);
        return Ok(result);
    }

    [HttpGet("freight-payments/{id}")]
    [RequirePermission("Trading:FreightPayments:View")]
    public async Task<IActionResult> GetFreightPaymentById(int id, CancellationToken ct)
    {
        // A path like freight-payments/5 matches this template because a literal first segment is
        // preferred over {id}; the id here is a payment request id, not a driver id.
        var dto = await _service.GetFreightPaymentByIdAsync(id, ct);
        return Ok(dto);
    }

    [HttpPost("freight-payments/draft")]
    [RequirePermission("Trading:FreightPayments:View")]
    public async Task<IActionResult> CreateFreightPaymentDraft([FromBody] CreateFreightPaymentDraftDto input, CancellationToken ct)
    {
        var id = await _service.CreateFreightPaymentDraftAsync(input, ct);
        // Only the new request's id is returned; the submit route later takes that id.
        return Ok(new { id });
    }

    [HttpPost("freight-payments/{id}/submit")]
    [RequirePermission("Trading:FreightPayments:View")]
    public async Task<IActionResult> SubmitFreightPayment(int id, [FromBody] SubmitFreightPaymentDto input, CancellationToken ct)
    {
        try
        {
            // A refused transition or any other failure comes back as a 400 holding the exception
            // message.
            await _service.SubmitFreightPaymentAsync(id, input, ct);
            return Ok();
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpPost("freight-payments/{id}/approve")]
    [RequirePermission("Trading:FreightPayments:Status:Edit")]
    public async Task<IActionResult> ApproveFreightPayment(int id, [FromBody] ApproveFreightPaymentDto input, CancellationToken ct)
    {
        try
        {
            // Approval needs the status-edit key rather than the view key that creation and
            // submission use.
            await _service.ApproveFreightPaymentAsync(id, input, ct);
            return Ok();
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpPost("freight-payments/{id}/approve-without-payment")]
    [RequirePermission("Trading:FreightPayments:Status:Edit")]
    public async Task<IActionResult> ApproveWithoutPayment(int id, [FromBody] ApproveFreightPaymentDto input, CancellationToken ct)
    {
        try
        {
            // Takes the same ApproveFreightPaymentDto as the normal approval; how the two outcomes
            // differ is decided by the service.
            await _service.ApproveWithoutPaymentAsync(id, input, ct);
            return Ok();
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpPost("freight-payments/{id}/pay")]
    [RequirePermission("Trading:Finance:View")]
    public async Task<IActionResult> PayFreightPayment(int id, [FromBody] PayFreightPaymentDto input, CancellationToken ct)
    {
        try
        {
            // Paying is guarded by the finance permission key rather than a freight-payment key.
            await _service.PayFreightPaymentAsync(id, input, ct);
            return Ok();
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpDelete("freight-payments/{id}")]
    [RequirePermission("Trading:FreightPayments:View")]
    public async Task<IActionResult> DeleteFreightPayment(int id, CancellationToken ct)
    {
        // Unlike the transition actions, exceptions from deletion are not caught here.
        await _service.DeleteFreightPaymentAsync(id, ct);
        return Ok();
    }

    [HttpPatch("{id}/mute-prediction")]
    [RequirePermission("Trading:Drivers:View")]
    public async Task<IActionResult> MutePrediction(int id, [FromQuery] DateTime? until, CancellationToken ct)
    {
        // until is optional; null is passed on when the query omits it, and its meaning then is up
        // to the service.
        await _service.MutePredictionAsync(id, until, ct);
        return Ok();
    }
}
