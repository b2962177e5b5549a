/*
 * Offers product listing, lookup, create, update and delete, plus two lookups that return the
 * default product for the POS and single-sale screens, all through IProductService. Every action
 * carries the Trading:Products:View permission name, and the two default lookups list the POS and
 * single-sale view permissions as well. Only the default lookups map a null result to 404.
 */
using Quanobex.Trading.Application.DTOs.Products;
using Quanobex.Trading.Application.Interfaces;
using Microsoft.AspNetCore.Mvc;
using Quanobex.Shared.Kernel.Attributes;

namespace Quanobex.Trading.Module.Controllers;

[ApiController]
[Route("api/trading/products")]
[Microsoft.AspNetCore.Authorization.Authorize]
public class ProductsController : ControllerBase
{
    private readonly IProductService _service;

    public ProductsController(IProductService service)
    {
        _service = service;
    }

    [HttpGet]
    [RequirePermission("Trading:Products:View")]
    public async Task<IActionResult> Get([FromQuery] ProductFilterDto filter, CancellationToken ct)
    {
        // The query-bound filter is passed unchanged, so paging and sorting come from the service.
        var result = await _service.GetPagedListAsync(filter, ct);
        return Ok(result);
    }

    [HttpGet("{id}")]
    [RequirePermission("Trading:Products:View")]
    public async Task<IActionResult> GetById(int id, CancellationToken ct)
    {
        var result = await _service.GetByIdAsync(id, ct);
        return Ok(result);
    }

    [HttpPost]
    [RequirePermission("Trading:Products:View")]
    public async Task<IActionResult> Create([FromBody] CreateUpdateProductDto input, CancellationToken ct)
    {
        var id = await _service.CreateAsync(input, ct);
        // The body pairs the new id returned by CreateAsync with a fixed Persian text, as { id,
        // message }.
        return Ok(new { id, message = "ثبت شد" });
    }

    [HttpPut("{id}")]
    [RequirePermission("Trading:Products:View")]
    public async Task<IActionResult> Update(int id, [FromBody] CreateUpdateProductDto input, CancellationToken ct)
    {
        // Update and Delete return an empty 200, and any failure inside the service propagates.
        await _service.UpdateAsync(id, input, ct);
        return Ok();
    }

    [HttpDelete("{id}")]
    [RequirePermission("Trading:Products:View")]
    public async Task<IActionResult> Delete(int id, CancellationToken ct)
    {
        await _service.DeleteAsync(id, ct);
        return Ok();
    }

    [HttpGet("default-pos")]
    [RequirePermission("Trading:Products:View,Trading:Pos:View,Trading:SingleSale:View")]
    public async Task<IActionResult> GetDefaultPosProduct(CancellationToken ct)
    {
        var result = await _service.GetDefaultPosProductAsync(ct);
        // A null result gives a 404 with a fixed Persian text instead of a 200 with a null body.
        if (result == null) return NotFound("محصولی یافت نشد.");
        return Ok(result);
    }

    [HttpGet("default-single-sale")]
    [RequirePermission("Trading:Products:View,Trading:Pos:View,Trading:SingleSale:View")]
    public async Task<IActionResult> GetDefaultSingleSaleProduct(CancellationToken ct)
    {
        // The single-sale default uses its own service method but has the same null-to-404
        // handling as the POS default.
        var result = await _service.GetSingleSaleDefaultProductAsync(ct);
        if (result == null) return NotFound("محصولی یافت نشد.");
        return Ok(result);
    }
}
