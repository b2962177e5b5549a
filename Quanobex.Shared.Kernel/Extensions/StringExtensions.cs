namespace Quanobex.Shared.Kernel.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// Persian spelling of the letters the legacy system stores in Arabic form (ي to ی, ك to ک).
    /// </summary>
    public static string? ToPersianString(this string? value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        return value.Replace('ي', 'ی').Replace('ك', 'ک');
    }

    /// <summary>
    /// Arabic spelling the legacy system stores (ی to ي, ک to ك), as in LegacyConstants.
    /// Some callers name the method they call from; the name does not change the result.
    /// </summary>
    public static string? ToLegacyString(this string? value, string? callerName = null)
    {
        if (string.IsNullOrEmpty(value)) return value;
        return value.Replace('ی', 'ي').Replace('ک', 'ك');
    }
}
