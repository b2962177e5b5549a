using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Kernel.Services;

namespace Quanobex.Shared.Kernel.Extensions;

public static class QueryableExtensions
{
    /// <summary>
    /// Next code of today (Tehran time) for the prefix, e.g. "7-030207-05" after "7-030207-04";
    /// the first code of a day ends in 1. Codes of other days or prefixes are ignored.
    /// </summary>
    public static async Task<string> GenerateNextDailyCodeAsync(this IQueryable<string> codes, int prefixNumber, int counterDigits, CancellationToken ct = default)
    {
        var today = TrueAppTime.TehranTime;
        var prefix = today.GetDailyCodeSearchPrefix(prefixNumber);

        // Longer codes first, so a counter past its digit count (100 after 99) still counts as the last one.
        var lastCode = await codes
            .Where(c => c.StartsWith(prefix))
            .OrderByDescending(c => c.Length)
            .ThenByDescending(c => c)
            .FirstOrDefaultAsync(ct);

        return today.GenerateDailyCode(prefixNumber, lastCode ?? string.Empty, counterDigits);
    }
}
