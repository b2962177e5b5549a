/*
 * Exposes system bank accounts through two services: ISystemBankAccountService handles listing and
 * CRUD, and IBankStatementService produces balances and statements and toggles reconciliation.
 * Every action needs authentication and Trading:BankAccounts:View, and the finance actions add
 * their own Trading:Finance permission attributes. Only GetStatement catches exceptions.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Quanobex.Shared.Kernel.Attributes;
using Quanobex.Trading.Application.DTOs.BankAccounts;
using Quanobex.Trading.Application.Interfaces;

namespace Quanobex.Trading.Module.Controllers
{
    [ApiController]
    [Route("api/trading/system-bank-accounts")]
    [Authorize]
    [RequirePermission("Trading:BankAccounts:View")]
    public class SystemBankAccountsController : ControllerBase
    {
        private readonly ISystemBankAccountService _service;
        private readonly IBankStatementService _bankStatementService;

        public SystemBankAccountsController(ISystemBankAccountService service, IBankStatementService bankStatementService)
        {
            _service = service;
            _bankStatementService = bankStatementService;
        }

        [HttpGet]
        public async Task<IActionResult> GetList([FromQuery] SystemBankAccountFilterDto filter, CancellationToken ct)
        {
            var result = await _service.GetPagedListAsync(filter, ct);
            return Ok(result);
        }

        [HttpPost]
        public async Task<IActionResult> Create([FromBody] SystemBankAccountDto input, CancellationToken ct)
        {
            await _service.CreateAsync(input, ct);
            return Ok();
        }

        /// <summary>
        /// Create and Update take the same DTO, and on update the route accountId is passed
        /// alongside it.
        /// </summary>
        [HttpPut("{accountId}")]
        public async Task<IActionResult> Update(int accountId, [FromBody] SystemBankAccountDto input, CancellationToken ct)
        {
            await _service.UpdateAsync(accountId, input, ct);
            return Ok();
        }

        [HttpDelete("{accountId}")]
        public async Task<IActionResult> Delete(int accountId, CancellationToken ct)
        {
            await _service.DeleteAsync(accountId, ct);
            return Ok();
        }

        [HttpGet("balances")]
        [RequirePermission("Trading:Finance:View")]
        public async Task<IActionResult> GetBalances([FromQuery] SystemBankAccountFilterDto filter, CancellationToken ct)
        {
            // Balances bind the same filter type as GetList, so they accept the same query
            // parameters.
            var result = await _bankStatementService.GetBankBalancesAsync(filter, ct);
            return Ok(result);
        }

        [HttpGet("statement")]
        [RequirePermission("Trading:Finance:View")]
        public async Task<IActionResult> GetStatement([FromQuery] BankStatementFilterDto filter, CancellationToken ct)
        {
            try
            {
                var result = await _bankStatementService.GetStatementAsync(filter, ct);
                return Ok(result);
            }
            catch (Exception ex)
            {
                // Exceptions from the statement query become a 400 with the text under Message,
                // not the Error property used by the sales-invoice controller.
                return BadRequest(new { Message = ex.Message });
            }
        }

        /// <summary>
        /// The toggle requires Trading:Finance:Reconcile and takes everything from the body, since
        /// the route carries no id.
        /// </summary>
        [HttpPatch("toggle-reconciliation")]
        [RequirePermission("Trading:Finance:Reconcile")]
        public async Task<IActionResult> ToggleReconciliation([FromBody] ToggleReconciliationDto input, CancellationToken ct)
        {
            await _bankStatementService.ToggleReconciliationAsync(input, ct);
            return Ok();
        }
    }
}
