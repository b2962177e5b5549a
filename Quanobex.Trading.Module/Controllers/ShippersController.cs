/*
 * Serves the shipper API on three nested levels: shippers, their sources, and the products linked
 * to each source. Every call is forwarded to IShipperService and answered with 200. The
 * class-level attributes require authentication and Trading:Shippers:View for every action, and
 * the two delete actions also carry their own Trading:Persons:Delete attribute. No exceptions are
 * caught here, so service failures reach the hosting pipeline.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Quanobex.Shared.Kernel.Attributes;
using Quanobex.Trading.Application.DTOs.Shippers;
using Quanobex.Trading.Application.Interfaces;

namespace Quanobex.Trading.Module.Controllers
{
    [ApiController]
    [Route("api/trading/shippers")]
    [Authorize]
    [RequirePermission("Trading:Shippers:View")]
    public class ShippersController : ControllerBase
    {
        private readonly IShipperService _service;

        public ShippersController(IShipperService service)
        {
            _service = service;
        }

        [HttpGet]
        public async Task<IActionResult> Get([FromQuery] ShipperFilterDto filter, CancellationToken ct)
        {
            var res = await _service.GetPagedListAsync(filter, ct);
            return Ok(res);
        }

        [HttpGet("{id}")]
        public async Task<IActionResult> GetById(int id, CancellationToken ct)
        {
            var res = await _service.GetByIdAsync(id, ct);
            return Ok(res);
        }

        [HttpPost]
        public async Task<IActionResult> Create([FromBody] CreateUpdateShipperDto input, CancellationToken ct)
        {
            // Create and Update return an empty 200, not the saved shipper.
            await _service.CreateAsync(input, ct);
            return Ok();
        }

        [HttpPut("{id}")]
        public async Task<IActionResult> Update(int id, [FromBody] CreateUpdateShipperDto input, CancellationToken ct)
        {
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

        // ----- SOURCES -----

        [HttpGet("{id}/sources")]
        public async Task<IActionResult> GetSources(int id, [FromQuery] ShipperSourceFilterDto filter, CancellationToken ct)
        {
            // The route id overwrites any ShipperId sent in the query, so the listing always
            // belongs to the shipper in the path.
            filter.ShipperId = id;
            var res = await _service.GetSourcesAsync(filter, ct);
            return Ok(res);
        }

        [HttpPost("{id}/sources")]
        public async Task<IActionResult> AddSource(int id, [FromBody] CreateUpdateShipperSourceDto input, CancellationToken ct)
        {
            // The parent shipper comes from the route and is passed alongside the body.
            await _service.CreateSourceAsync(id, input, ct);
            return Ok();
        }

        /// <summary>
        /// Source update and delete address a source by its own id under the literal sources
        /// segment, with no shipper id in the path.
        /// </summary>
        [HttpPut("sources/{sourceId}")]
        public async Task<IActionResult> UpdateSource(int sourceId, [FromBody] CreateUpdateShipperSourceDto input, CancellationToken ct)
        {
            await _service.UpdateSourceAsync(sourceId, input, ct);
            return Ok();
        }

        [HttpDelete("sources/{sourceId}")]
        [RequirePermission("Trading:Persons:Delete")]
        public async Task<IActionResult> DeleteSource(int sourceId, CancellationToken ct)
        {
            await _service.DeleteSourceAsync(sourceId, ct);
            return Ok();
        }

        // ----- SOURCE PRODUCTS -----

        [HttpGet("sources/{sourceId}/products")]
        public async Task<IActionResult> GetSourceProducts(int sourceId, [FromQuery] ShipperSourceProductFilterDto filter, CancellationToken ct)
        {
            // As in GetSources, the route sourceId replaces any SourceId bound from the query.
            filter.SourceId = sourceId;
            var res = await _service.GetSourceProductsAsync(filter, ct);
            return Ok(res);
        }

        /// <summary>
        /// Linking needs no body, since both ids come from the route.
        /// </summary>
        [HttpPost("sources/{sourceId}/products/{productId}")]
        public async Task<IActionResult> AddSourceProduct(int sourceId, int productId, CancellationToken ct)
        {
            await _service.AddSourceProductAsync(sourceId, productId, ct);
            return Ok();
        }

        /// <summary>
        /// Removal takes sourceProductId, an id separate from the productId given to
        /// AddSourceProduct. Unlike the other deletes, it has no Trading:Persons:Delete attribute.
        /// </summary>
        [HttpDelete("sources/products/{sourceProductId}")]
        public async Task<IActionResult> RemoveSourceProduct(int sourceProductId, CancellationToken ct)
        {
            await _service.RemoveSourceProductAsync(sourceProductId, ct);
            return Ok();
        }
    }
}
