/*
 * One query for reception dashboard data on a target date; showAllProducts defaults to false.
 */
using Quanobex.Trading.Application.DTOs.Dashboards.ReceptionDashboard;
using System.Threading;
using System.Threading.Tasks;

namespace Quanobex.Trading.Application.Interfaces
{
    public interface IReceptionDashboardService
    {
        Task<ReceptionDashboardResultDto> GetDashboardDataAsync(System.DateTime targetDate, bool showAllProducts = false, CancellationToken ct = default);
    }
}
