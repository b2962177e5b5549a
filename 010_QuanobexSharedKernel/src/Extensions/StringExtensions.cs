using System.Globalization;

namespace Quanobex.Shared.Kernel.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// Persian spelling of the letters the legacy system stores in Arabic form (ي to ی, ك to ک).
    /// Callers may name the method and class they call from; the names do not change the result.
    /// </summary>
    public static string? ToPersianString(this string? value, string? methodName = null, string? className = null)
    {
        if (string.IsNullOrEmpty(value)) return value;
        return value.Replace('ي', 'ی').Replace('ك', 'ک');
    }

    /// <summary>
    /// Arabic spelling the legacy system stores (ی to ي, ک to ك), as in LegacyConstants.
    /// Callers may name the method and class they call from; the names do not change the result.
    /// </summary>
    public static string? ToLegacyString(this string? value, string? methodName = null, string? className = null)
    {
        if (string.IsNullOrEmpty(value)) return value;
        return value.Replace('ی', 'ي').Replace('ک', 'ك');
    }

    /// <summary>
    /// The number as text with a '.' decimal point whatever the current culture.
    /// </summary>
    public static string ToInvariantString(this decimal value) => value.ToString(CultureInfo.InvariantCulture);
}
