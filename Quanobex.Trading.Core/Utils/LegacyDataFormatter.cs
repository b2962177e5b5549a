using System.Linq;

namespace Quanobex.Trading.Core.Utils
{
    /// <summary>
    /// متد کمکی جهت تبدیل فرمت داده‌های سیستم جدید به قالب سیستم قدیمی
    /// </summary>
    public static class LegacyDataFormatter
    {
        /// <summary>
        /// تبدیل پلاک به فرمت قدیمی (فقط اعداد و با طول محدود)
        /// </summary>
        /// <param name="plate">پلاک ورودی (مثلاً 12-345 یا ایران 44)</param>
        public static string ToLegacyPlateFormat(this string plate, int maxLength = 10)
        {
            // Null, empty or whitespace input yields "0" rather than an empty string, so the
            // legacy side always receives a digit. maxLength is never read; the cap below is a
            // fixed five digits.
            if (string.IsNullOrWhiteSpace(plate)) return "0";

            // حذف تمام نویسه‌هایی که عدد نیستند (منظور: خط تیره، فاصله، حروف ایران و مم معکوس)
            var digitsOnly = new string(plate.Where(char.IsDigit).ToArray());

            // سیستم قدیمی به دلیل استفاده از متغیرهای استاتیک array(1 to 5) فقط جا برای 5 رقم دارد
            if (digitsOnly.Length > 5)
            {
                // Keeps the first five digits and drops the rest, so "12-345 ایران 44" becomes
                // "12345".
                digitsOnly = digitsOnly.Substring(0, 5);
            }

            // جلوگیری از مقدار خالی در قدیمی
            return string.IsNullOrWhiteSpace(digitsOnly) ? "0" : digitsOnly;
        }

        /// <summary>
        /// کوتاه کردن متن به طول مشخص (برای فیلدهای عددی و رشته‌ای محدود در سیستم قدیمی GJ)
        /// </summary>
        public static string Truncate(this string value, int maxLength)
        {
            // Null and empty both come back as an empty string, so callers never get null.
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // Cuts on UTF-16 code units; a negative maxLength makes Substring throw.
            return value.Length > maxLength ? value.Substring(0, maxLength) : value;
        }
    }
}
