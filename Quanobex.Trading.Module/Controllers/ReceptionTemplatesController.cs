/*
 * Returns the reception templates for one reception mode through IReceptionTemplateService. Any
 * authenticated caller can use it, since no permission attribute is declared.
 */
using Microsoft.AspNetCore.Mvc;
using Quanobex.Trading.Application.DTOs.Templates;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Module.Controllers;

[ApiController]
[Route("api/trading/reception-templates")]
[Microsoft.AspNetCore.Authorization.Authorize]
public class ReceptionTemplatesController : ControllerBase
{
    private readonly IReceptionTemplateService _templateService;

    public ReceptionTemplatesController(IReceptionTemplateService templateService)
    {
        _templateService = templateService;
    }

    /// <summary>
    /// The mode is bound from the query string into the ReceptionMode enum, and the typed
    /// ActionResult return declares the response as a list of ReceptionTemplateDto.
    /// </summary>
    [HttpGet]
    public async Task<ActionResult<List<ReceptionTemplateDto>>> GetByMode([FromQuery] Quanobex.Trading.Core.Enums.ReceptionMode mode, CancellationToken cancellationToken)
    {
        var result = await _templateService.GetTemplatesByModeAsync(mode, cancellationToken);
        return Ok(result);
    }
}
