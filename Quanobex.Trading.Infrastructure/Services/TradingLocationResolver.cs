/*
 * Picks the location id for the current operation from a system setting and the current user's
 * active location ids. It returns 1 when multi-location UI is off or the ids contain -1; otherwise
 * exactly one active id is required and returned.
 */
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.Interfaces;

namespace Quanobex.Trading.Infrastructure.Services;

public class TradingLocationResolver : ITradingLocationResolver
{
    private readonly ICurrentUserService _currentUserService;
    private readonly ISettingService _settingService;

    public TradingLocationResolver(
        ICurrentUserService currentUserService,
        ISettingService settingService)
    {
        _currentUserService = currentUserService;
        _settingService = settingService;
    }

    public async Task<int> ResolveCurrentLocationIdAsync(CancellationToken ct = default)
    {

        // The default of false makes a missing setting behave as single-location.
        var enableMultiLocation = await _settingService.GetValueAsync<bool>("System.EnableMultiLocationUi", false, ct);
        if (!enableMultiLocation)
        {
            return 1; // مقدار پیش‌فرض برای شبکه تک‌شعبه‌ای
        }

        var activeLocationIds = _currentUserService.ActiveLocationIds;

        // A null or empty list throws instead of falling back to 1.
        if (activeLocationIds == null || !activeLocationIds.Any())
        {
            throw new Exception("هیچ مکانی (شعبه\u200Cای) برای شما مجاز نشده است.");
        }

        // This check runs before the count check, so ids {-1, 5} return 1 rather than throwing.
        if (activeLocationIds.Contains(-1))
        {
            return 1;
        }

        // For example, ids {3, 7} throw, while {3} returns 3 below.
        if (activeLocationIds.Count > 1)
        {
            throw new Exception("برای ثبت سند جدید، لطفاً فقط یک شعبه را در بالای صفحه انتخاب کنید.");
        }

        return activeLocationIds.First();
    }
}
