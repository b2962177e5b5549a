/*
 * Declares a single asynchronous lookup that returns reception templates filtered by a
 * ReceptionMode value.
 */
using Quanobex.Trading.Application.DTOs.Templates;
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Application.Interfaces;

public interface IReceptionTemplateService
{
    Task<List<ReceptionTemplateDto>> GetTemplatesByModeAsync(ReceptionMode mode, CancellationToken cancellationToken = default);
}
