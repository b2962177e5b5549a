/*
 * Fronts an injected ICargoInventoryService under api/trading/cargo-inventory for listing,
 * printing, pricing, closing and deleting stock items, and for several read-only reports. The
 * class carries only [Authorize], so each action's permission comes from its own attribute. The
 * last three actions have no permission check beyond sign-in. Only Delete catches exceptions and
 * turns them into a 400 { message } body, while the other actions let them propagate.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Quanobex.Shared.Kernel.Attributes;
using Quanobex.Trading.Application.DTOs.Inventory;
using Quanobex.Trading.Application.Interfaces;

namespace Quanobex.Trading.Module.Controllers
{
    [ApiController]
    [Route("api/trading/cargo-inventory")]
    [Authorize]
    public class CargoInventoryController : ControllerBase
    {
        private readonly ICargoInventoryService _inventoryService;

        public CargoInventoryController(ICargoInventoryService inventoryService)
        {
            _inventoryService = inventoryService;
        }

        [HttpGet]
        [RequirePermission("Trading:CargoInventory:View")]
        public async Task<IActionResult> GetPagedList([FromQuery] CargoInventoryFilterDto filter, CancellationToken cancellationToken)
        {
            var result = await _inventoryService.GetPagedListAsync(filter, cancellationToken);
            return Ok(result);
        }

        [HttpGet("print-list")]
        [RequirePermission("Trading:CargoInventory:View")]
        public async Task<IActionResult> GetPrintList(CancellationToken cancellationToken)
        {
            var result = await _inventoryService.GetPrintListAsync(cancellationToken);
            return Ok(result);
        }

        /// <summary>
        /// Takes the same filter DTO as the paged list but is gated by CargoPricing:View rather
        /// than CargoInventory:View.
        /// </summary>
        [HttpGet("pricing-print-list")]
        [RequirePermission("Trading:CargoPricing:View")]
        public async Task<IActionResult> GetPricingPrintList([FromQuery] CargoInventoryFilterDto filter, CancellationToken cancellationToken)
        {
            var result = await _inventoryService.GetPricingPrintListAsync(filter, cancellationToken);
            return Ok(result);
        }

        /// <summary>
        /// Writing prices is gated by the same pricing View permission used for reading the pricing
        /// list; there is no separate edit permission on this route.
        /// </summary>
        [HttpPost("set-prices")]
        [RequirePermission("Trading:CargoPricing:View")]
        public async Task<IActionResult> SetPrices([FromBody] SetCargoPriceDto input, CancellationToken cancellationToken)
        {
            await _inventoryService.SetPricesAsync(input, cancellationToken);
            return Ok(new { message = "قیمت‌ها با موفقیت ثبت شد." });
        }

        /// <summary>
        /// Flipping the close status is gated by the inventory View permission. The service decides
        /// the new state from the current one, so the request carries no target value.
        /// </summary>
        [HttpPatch("{id}/toggle-status")]
        [RequirePermission("Trading:CargoInventory:View")]
        public async Task<IActionResult> ToggleStatus(int id, CancellationToken cancellationToken)
        {
            await _inventoryService.ToggleCloseStatusAsync(id, cancellationToken);
            return Ok(new { message = "وضعیت کالا با موفقیت تغییر کرد." });
        }

        /// <summary>
        /// Deletion checks the receptions Delete permission rather than an inventory one.
        /// </summary>
        [HttpDelete("{id}")]
        [RequirePermission("Trading:CargoReceptions:Delete")]
        public async Task<IActionResult> Delete(int id, CancellationToken cancellationToken)
        {
            try
            {
                await _inventoryService.DeleteCargoItemAsync(id, cancellationToken);
                return Ok(new { message = "کالا با موفقیت حذف شد." });
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }

        [HttpGet("daily-aggregated")]
        public async Task<IActionResult> GetDailyAggregated([FromQuery] DateTime? date, CancellationToken cancellationToken)
        {
            // The date is optional in the query string. When it is absent, null is passed on, and
            // the service chooses what day that means.
            var result = await _inventoryService.GetDailyAggregatedAsync(date, cancellationToken);
            return Ok(result);
        }

        [HttpGet("{id}/consumption")]
        public async Task<IActionResult> GetConsumptionHistory(int id, [FromQuery] CargoConsumptionFilterDto filter, CancellationToken cancellationToken)
        {
            // The route id overwrites any CargoItemId that came in the query string, so the
            // history always belongs to the item named in the URL.
            filter.CargoItemId = id;
            var result = await _inventoryService.GetConsumptionHistoryAsync(filter, cancellationToken);
            return Ok(result);
        }

        /// <summary>
        /// Uses POST so a list of query strings can travel in the request body. Like the two
        /// actions above it, it needs no permission beyond sign-in.
        /// </summary>
        [HttpPost("historical-average-weights")]
        public async Task<IActionResult> GetHistoricalAverageWeights([FromBody] List<string> queries, CancellationToken ct)
        {
            var result = await _inventoryService.GetHistoricalAverageWeightsAsync(queries, ct);
            return Ok(result);
        }
    }
}
