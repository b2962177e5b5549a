/*
 * Exposes the sales-invoice HTTP API under api/trading/sales-invoices, where every action hands
 * its bound route, query or body values straight to the injected ISalesInvoiceService and wraps
 * the outcome in a 200 response. The controller keeps no state beyond that service reference, so
 * any required call order, such as creating a draft before syncing its items, is up to the
 * service. Only Update, Delete and the two share actions catch exceptions and turn them into a 400
 * with the message under Error; the rest let failures reach the hosting pipeline.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Quanobex.Shared.Kernel.Attributes;
using Quanobex.Trading.Application.DTOs.Sales;
using Quanobex.Trading.Application.Interfaces;

namespace Quanobex.Trading.Module.Controllers
{
    /// <summary>
    /// [Authorize] applies to every action on top of each action's RequirePermission, and with
    /// [ApiController] a route id that cannot bind to int, such as /abc, fails model validation and
    /// gets a 400 before any action runs.
    /// </summary>
    [ApiController]
    [Route("api/trading/sales-invoices")]
    [Authorize]
    public class SalesInvoicesController : ControllerBase
    {
        private readonly ISalesInvoiceService _service;

        public SalesInvoicesController(ISalesInvoiceService service)
        {
            _service = service;
        }

        /// <summary>
        /// Each RequirePermission gets one string with several comma-separated permission keys, and
        /// the attribute decides how they combine. Omitting isSingleSale passes false, and the
        /// service's result is echoed as the body.
        /// </summary>
        [HttpPost("draft")]
        [RequirePermission("Trading:Pos:View,Trading:SingleSale:View")]
        public async Task<IActionResult> CreateDraft([FromQuery] bool isSingleSale = false, CancellationToken ct = default)
        {
            var result = await _service.CreateDraftInvoiceAsync(isSingleSale, ct);
            return Ok(result);
        }

        /// <summary>
        /// The whole body list is handed over in one call for the route's invoice id, and the
        /// response body is empty.
        /// </summary>
        [HttpPut("{id}/sync-draft-items")]
        [RequirePermission("Trading:Pos:View,Trading:SingleSale:View")]
        public async Task<IActionResult> SyncDraftItems(int id, [FromBody] List<DraftInventoryItemDto> items, CancellationToken ct)
        {
            await _service.SyncDraftInventoryAsync(id, items, ct);
            return Ok();
        }

        /// <summary>
        /// Literal paths such as available-cargo-items and pos-products outrank the {id} template
        /// in attribute routing, so they never reach GetById.
        /// </summary>
        [HttpGet("available-cargo-items")]
        [RequirePermission("Trading:Pos:View,Trading:CargoDispatches:View,Trading:SingleSale:View")]
        public async Task<IActionResult> GetAvailableCargoItems([FromQuery] AvailableCargoFilterDto filter, CancellationToken ct)
        {
            var result = await _service.GetAvailableCargoItemsAsync(filter, ct);
            return Ok(result);
        }

        [HttpGet]
        [RequirePermission("Trading:SalesInvoices:View,Trading:Pos:View,Trading:SingleSale:View")]
        public async Task<IActionResult> GetPagedList([FromQuery] SalesInvoiceFilterDto filter, CancellationToken ct)
        {
            var result = await _service.GetPagedListAsync(filter, ct);
            return Ok(result);
        }

        [HttpGet("{id}")]
        [RequirePermission("Trading:SalesInvoices:View,Trading:Pos:View,Trading:SingleSale:View")]
        public async Task<IActionResult> GetById(int id, CancellationToken ct)
        {
            // The result is returned as is, with no not-found mapping here, so an unknown id
            // surfaces however the service reports it.
            var result = await _service.GetInvoiceByIdAsync(id, ct);
            return Ok(result);
        }

        [HttpPut("{id}")]
        [RequirePermission("Trading:Pos:View,Trading:SingleSale:View")]
        public async Task<IActionResult> Update(int id, [FromBody] CreateUpdateSalesInvoiceDto input, CancellationToken ct)
        {
            try
            {
                await _service.UpdateInvoiceAsync(id, input, ct);
                return Ok();
            }
            catch (Exception ex)
            {
                // Any exception from the service becomes a 400 whose body carries only ex.Message,
                // so the client gets the text and no stack trace.
                return BadRequest(new { Error = ex.Message });
            }
        }

        [HttpDelete("{id}")]
        [RequirePermission("Trading:SalesInvoices:View,Trading:Pos:View,Trading:SingleSale:View")]
        public async Task<IActionResult> Delete(int id, CancellationToken ct)
        {
            try
            {
                await _service.DeleteInvoiceAsync(id, ct);
                return Ok();
            }
            catch (Exception ex)
            {
                return BadRequest(new { Error = ex.Message });
            }
        }

        [HttpGet("pos-products")]
        [RequirePermission("Trading:Pos:View,Trading:SingleSale:View")]
        public async Task<IActionResult> GetPosProducts(CancellationToken ct)
        {
            var result = await _service.GetPosProductsAsync(ct);
            return Ok(result);
        }

        /// <summary>
        /// The three sale-pricing actions need only Trading:SalePricing:View, separate from the
        /// invoice permissions above.
        /// </summary>
        [HttpGet("sale-pricing")]
        [RequirePermission("Trading:SalePricing:View")]
        public async Task<IActionResult> GetCustomerPricingList([FromQuery] CustomerPricingFilterDto filter, CancellationToken ct)
        {
            var result = await _service.GetCustomerPricingListAsync(filter, ct);
            return Ok(result);
        }

        [HttpGet("sale-pricing/pricing-print-list")]
        [RequirePermission("Trading:SalePricing:View")]
        public async Task<IActionResult> GetPricingPrintList([FromQuery] CustomerPricingFilterDto filter, CancellationToken ct)
        {
            var result = await _service.GetPricingPrintListAsync(filter, ct);
            return Ok(result);
        }

        [HttpPost("sale-pricing/bulk-update")]
        [RequirePermission("Trading:SalePricing:View")]
        public async Task<IActionResult> BulkUpdateCustomerPrices([FromBody] BulkUpdateCustomerPriceDto input, CancellationToken ct)
        {
            // The service call yields nothing, so the body is a fixed message string rather than
            // the updated prices.
            await _service.UpdateCustomerPricesBulkAsync(input, ct);
            return Ok(new { Message = "قیمت‌ها با موفقیت بروزرسانی شد." });
        }

        [HttpPost("{id}/share")]
        [RequirePermission("Trading:SalesInvoices:View,Trading:Pos:View,Trading:SingleSale:View")]
        public async Task<IActionResult> ShareInvoice(
            int id,
            [FromQuery] string provider,
            [FromQuery] string? targetId,
            CancellationToken ct)
        {
            try
            {
                // provider and the optional targetId, which is null when absent, are passed
                // through unchecked.
                await _service.ShareInvoiceViaMessengerAsync(id, provider, targetId, ct);
                return Ok(new { Message = "فاکتور با موفقیت به پیام‌رسان ارسال شد." });
            }
            catch (Exception ex)
            {
                return BadRequest(new { Error = ex.Message });
            }
        }

        /// <summary>
        /// Literal daily/share outranks {id}/share, so this POST is never read as an invoice id. It
        /// is gated by the sale-pricing permission, an omitted customerId arrives as 0, and an
        /// unparsable date fails model validation with a 400.
        /// </summary>
        [HttpPost("daily/share")]
        [RequirePermission("Trading:SalePricing:View")]
        public async Task<IActionResult> ShareDailyInvoice(
            [FromQuery] int customerId,
            [FromQuery] DateTime date,
            [FromQuery] string provider,
            [FromQuery] string? targetId,
            CancellationToken ct)
        {
            try
            {
                await _service.ShareDailyInvoiceViaMessengerAsync(customerId, date, provider, targetId, ct);
                return Ok(new { Message = "فاکتور روزانه با موفقیت به پیام‌رسان ارسال شد." });
            }
            catch (Exception ex)
            {
                return BadRequest(new { Error = ex.Message });
            }
        }

        [HttpPatch("{id}/customer")]
        [RequirePermission("Trading:Pos:View,Trading:SingleSale:View")]
        public async Task<IActionResult> UpdateCustomer(int id, [FromQuery] int? customerId, [FromQuery] string? temporaryCustomerName, CancellationToken ct)
        {
            // Both values are optional and forwarded as given, so whether neither or both may be
            // sent is left to the service.
            await _service.UpdateCustomerAsync(id, customerId, temporaryCustomerName, ct);
            return Ok();
        }

        [HttpPost("{id}/notify-view")]
        [RequirePermission("Trading:Pos:View,Trading:SingleSale:View")]
        public async Task<IActionResult> NotifyView(int id, [FromQuery] bool isReply = false, CancellationToken ct = default)
        {
            // isReply defaults to false when omitted.
            await _service.NotifyViewingAsync(id, isReply, ct);
            return Ok();
        }
    }
}
