/*
 * Returns one page of history timeline entries that match a history report filter.
 */
using Quanobex.Chat.Application.DTOs;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Application.Interfaces;


namespace Quanobex.Chat.Application.Interfaces
{
    public interface IEntityHistoryReportService
    {
        Task<PagedResultDto<HistoryTimelineDto>> GetHistoryTimelineAsync(HistoryReportFilterDto filter);
    }
}
