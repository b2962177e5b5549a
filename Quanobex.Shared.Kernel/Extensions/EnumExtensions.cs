using System;
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace Quanobex.Shared.Kernel.Extensions;

public static class EnumExtensions
{
    /// <summary>
    /// دریافت تعداد روزهای تسویه واریز پوز/بانکی بر اساس ویژگی انتشار یافته روی روش پرداخت
    /// </summary>
    public static int GetPosSettlementDelayDays(this Enum enumValue)
    {
        var field = enumValue.GetType().GetField(enumValue.ToString());
        if (field == null) return 1;

        // پیمایش ویژگی‌های سفارشی فیلد بدون نیاز به ارجاع مستقیم به لایه اپلیکیشن
        foreach (var attr in field.GetCustomAttributes(false))
        {
            // The attribute is matched by type name and its Days property by name, so this
            // assembly needs no reference to the attribute type; renaming either one silently
            // gives the default of 1.
            if (attr.GetType().Name == "PosSettlementDelayAttribute")
            {
                var daysProp = attr.GetType().GetProperty("Days");
                if (daysProp != null)
                {
                    // This throws if Days is not an int or holds null.
                    return (int)daysProp.GetValue(attr, null)!;
                }
            }
        }
        return 1;
    }
    /// <summary>
    /// استخراج نام نمایشی فارسی 
    /// از اترییبیوت
    /// </summary>
    public static string GetDisplayName(this Enum enumValue)
    {
        var field = enumValue.GetType().GetField(enumValue.ToString());

        if (field == null) return enumValue.ToString();

        var attribute = field.GetCustomAttribute<DisplayAttribute>();
        return attribute?.Name ?? enumValue.ToString(); // اگر نام نداشت، خود نام انگلیسی را برگردان
    }
}
