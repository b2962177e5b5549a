/*
 * One query for dispatch dashboard data, bounded by an optional minimum and maximum grade that
 * both default to null.
 */
using Quanobex.Trading.Application.DTOs.Dashboards.DispatchDashboard;
using System.Threading;
using System.Threading.Tasks;

namespace Quanobex.Trading.Application.Interfaces
{
    public interface IDispatchDashboardService
    {
        Task<DispatchDashboardResultDto> GetDashboardDataAsync(decimal? minGrade = null, decimal? maxGrade = null, CancellationToken ct = default);
    }
}
