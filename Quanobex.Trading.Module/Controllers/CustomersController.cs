/*
 * Exposes customer records over HTTP under api/trading/customers: each action binds route, query
 * or body values, hands them to the injected ICustomerService and wraps what it returns in a 200
 * response. The controller holds no state beyond that service reference, and every action needs an
 * authenticated caller plus the permission keys named on it. Only GetById, Update and Delete turn
 * a thrown exception into a 400 carrying the exception message; in the other actions exceptions
 * leave the action uncaught.
 */
using Quanobex.Shared.Kernel.Attributes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Quanobex.Trading.Application.DTOs.Customers;
using Quanobex.Trading.Application.Interfaces;

namespace Quanobex.Trading.Module.Controllers;

[ApiController]
[Route("api/trading/customers")]
[Authorize]
public class CustomersController : ControllerBase
{
    /// <summary>
    /// Set once in the constructor and used by every action; all reading and writing of customers
    /// goes through it.
    /// </summary>
    private readonly ICustomerService _customerService;

    public CustomersController(ICustomerService customerService)
    {
        _customerService = customerService;
    }

    [HttpGet]
    [RequirePermission("Trading:Customers:View")]
    public async Task<IActionResult> GetPagedList([FromQuery] CustomerFilterDto filter, CancellationToken cancellationToken)
    {
        // Query-string fields bind into the filter, and the page object the service returns is
        // serialized as is.
        var result = await _customerService.GetPagedListAsync(filter, cancellationToken);
        return Ok(result);
    }

    [HttpGet("{id}")]
    [RequirePermission("Trading:Customers:View")]
    public async Task<IActionResult> GetById(int id, CancellationToken cancellationToken)
    {
        try
        {
            var result = await _customerService.GetByIdAsync(id, cancellationToken);
            return Ok(result);
        }
        catch (Exception ex)
        {
            // Any exception type is mapped to 400 here, not only validation failures, and its
            // message is exposed in the body as a message field.
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpPost]
    [RequirePermission("Trading:Customers:View,Trading:Pos:View,Trading:CargoDispatches:View,Trading:SingleSale:View")]
    public async Task<IActionResult> Create([FromBody] CreateUpdateCustomerDto input, CancellationToken cancellationToken)
    {
        var id = await _customerService.CreateAsync(input, cancellationToken);
        // The response carries the new id beside a fixed success text.
        return Ok(new { id, message = "مشتری با موفقیت ثبت شد." });
    }

    [HttpPut("{id}")]
    [RequirePermission("Trading:Customers:View")]
    public async Task<IActionResult> Update(int id, [FromBody] CreateUpdateCustomerDto input, CancellationToken cancellationToken)
    {
        try
        {
            await _customerService.UpdateAsync(id, input, cancellationToken);
            return Ok(new { message = "ویرایش با موفقیت انجام شد." });
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpDelete("{id}")]
    [RequirePermission("Trading:Persons:Delete")]
    public async Task<IActionResult> Delete(int id, CancellationToken cancellationToken)
    {
        try
        {
            await _customerService.DeleteAsync(id, cancellationToken);
            return Ok(new { message = "مشتری حذف شد." });
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpPatch("{id}/category")]
    [RequirePermission("Trading:Customers:View")]
    public async Task<IActionResult> ChangeCategory(int id, [FromQuery] int? categoryId, CancellationToken cancellationToken)
    {
        // categoryId is optional; when the query omits it, null is passed on, and success returns
        // an empty 200.
        await _customerService.ChangeCategoryAsync(id, categoryId, cancellationToken);
        return Ok();
    }

    [HttpPatch("{id}/type")]
    [RequirePermission("Trading:Customers:View")]
    public async Task<IActionResult> ChangeType(int id, [FromQuery] Core.Enums.CustomerType type, CancellationToken cancellationToken)
    {
        // An omitted type binds to the enum's default value, while an unparsable one fails model
        // binding and the ApiController attribute answers 400 before this runs.
        await _customerService.ChangeTypeAsync(id, type, cancellationToken);
        return Ok();
    }

    [HttpGet("{id}/shippers")]
    [RequirePermission("Trading:Customers:View,Trading:CargoDispatches:View")]
    public async Task<IActionResult> GetShippers(int id, [FromQuery] CustomerShipperFilterDto filter, CancellationToken ct)
    {
        // The route id overwrites any CustomerId sent in the query string, so the list is always
        // scoped to the customer in the path.
        filter.CustomerId = id;
        var result = await _customerService.GetRelatedShippersAsync(filter, ct);
        return Ok(result);
    }

    [HttpPost("{id}/shippers")]
    [RequirePermission("Trading:Customers:View")]
    public async Task<IActionResult> AssignShipper(int id, [FromBody] AssignCustomerShipperDto input, CancellationToken ct)
    {
        // The shipper to assign arrives in the body DTO, unlike the drivers controller, which
        // takes it from the route.
        await _customerService.AssignShipperAsync(id, input, ct);
        return Ok();
    }

    [HttpDelete("{id}/shippers/{shipperId}")]
    [RequirePermission("Trading:Customers:View")]
    public async Task<IActionResult> UnassignShipper(int id, int shipperId, CancellationToken ct)
    {
        await _customerService.UnassignShipperAsync(id, shipperId, ct);
        return Ok();
    }



}
