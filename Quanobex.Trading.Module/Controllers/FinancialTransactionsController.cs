/*
 * Manages financial transactions, cheques included, at api/trading/financial-transactions, passing
 * each request to IFinancialTransactionService. Every write action, including the cheque-status
 * and document updates, turns any exception into a 400 whose body holds the message, while the
 * list, single read and daily report let exceptions propagate. Most actions list both the finance
 * and the cheque permission keys.
 */
using Quanobex.Shared.Kernel.Attributes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Quanobex.Trading.Application.DTOs.Finance;
using Quanobex.Trading.Application.Interfaces;

namespace Quanobex.Trading.Module.Controllers;

[ApiController]
[Route("api/trading/financial-transactions")]
[Authorize]
public class FinancialTransactionsController : ControllerBase
{
    private readonly IFinancialTransactionService _service;

    public FinancialTransactionsController(IFinancialTransactionService service)
    {
        _service = service;
    }

    [HttpGet]
    [RequirePermission("Trading:Finance:View,Trading:Cheques:View")]
    public async Task<IActionResult> GetPagedList([FromQuery] FinancialTransactionFilterDto filter, CancellationToken ct)
    {
        var result = await _service.GetPagedListAsync(filter, ct);
        return Ok(result);
    }

    [HttpGet("{id}")]
    [RequirePermission("Trading:Finance:View,Trading:Cheques:View")]
    public async Task<IActionResult> GetById(int id, CancellationToken ct)
    {
        var result = await _service.GetByIdAsync(id, ct);
        return Ok(result);
    }

    /// <summary>
    /// Creation also names the POS and single-sale keys besides finance and cheques.
    /// </summary>
    [HttpPost]
    [RequirePermission("Trading:Finance:View,Trading:Pos:View,Trading:SingleSale:View,Trading:Cheques:View")]
    public async Task<IActionResult> Create([FromBody] CreateFinancialTransactionDto input, CancellationToken ct)
    {
        try
        {
            var id = await _service.CreateAsync(input, ct);
            // On success returns the new transaction id and a fixed confirmation text.
            return Ok(new { id, message = "تراکنش با موفقیت ثبت شد." });
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpPost("batch")]
    [RequirePermission("Trading:Finance:View,Trading:Cheques:View")]
    public async Task<IActionResult> CreateBatch([FromBody] List<CreateFinancialTransactionDto> inputs, CancellationToken ct)
    {
        try
        {
            // The whole list goes to the service in one call and the ids come back as one
            // collection; an empty list is forwarded unchanged.
            var ids = await _service.CreateBatchAsync(inputs, ct);
            return Ok(new { ids, message = "تراکنش‌های گروهی با موفقیت ثبت شدند." });
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpPut("{id}")]
    [RequirePermission("Trading:Finance:View,Trading:Cheques:View")]
    public async Task<IActionResult> Update(int id, [FromBody] CreateFinancialTransactionDto input, CancellationToken ct)
    {
        try
        {
            // Update reuses the creation DTO, so any validation attributes on it apply to both
            // actions.
            await _service.UpdateAsync(id, input, ct);
            return Ok(new { message = "تراکنش با موفقیت ویرایش شد." });
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpDelete("{id}")]
    [RequirePermission("Trading:Finance:View,Trading:Cheques:View")]
    public async Task<IActionResult> Delete(int id, CancellationToken ct)
    {
        try
        {
            await _service.DeleteAsync(id, ct);
            return Ok(new { message = "تراکنش با موفقیت حذف شد." });
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpPatch("{id}/cheque-status")]
    [RequirePermission("Trading:Cheques:Status:Edit")]
    public async Task<IActionResult> ChangeChequeStatus(int id, [FromBody] ChangeChequeStatusDto input, CancellationToken ct)
    {
        try
        {
            // Status changes need a separate cheque status-edit key rather than a view key.
            await _service.ChangeChequeStatusAsync(id, input, ct);
            return Ok(new { message = "وضعیت چک با موفقیت تغییر کرد." });
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpPatch("{id}/documents")]
    [RequirePermission("Trading:Finance:View,Trading:Cheques:View")]
    public async Task<IActionResult> UpdateDocuments(int id, [FromBody] List<string> urls, CancellationToken ct)
    {
        try
        {
            // The body is a bare JSON array of strings, passed whole to the service with the
            // transaction id.
            await _service.UpdateDocumentsAsync(id, urls, ct);
            return Ok();
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpGet("daily-report")]
    [RequirePermission("Trading:FinanceDailyReport:View")]
    public async Task<IActionResult> GetDailyReport([FromQuery] DateTime date, CancellationToken ct)
    {
        // date is not nullable, so a request without it binds DateTime.MinValue and passes that to
        // the service instead of failing binding.
        var result = await _service.GetDailyReportAsync(date, ct);
        return Ok(result);
    }
}
