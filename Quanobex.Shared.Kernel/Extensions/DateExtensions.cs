using System;
using System.Globalization;
using System.Linq;

namespace Quanobex.Shared.Kernel.Extensions
{
    public static class DateExtensions
    {
        // اینستنس استاتیک از تقویم مشمسی برای جلوگیری از ایجاد مکرر
        private static readonly PersianCalendar Pc = new PersianCalendar();


        /// <summary>
        /// تبدیل DateTime میلادی به رشته تاریخ شمسی با فرمت دلخواه (مثل 1402/10/09)
        /// </summary>
        public static string ToPersianDateString(this DateTime date, string separator = "/")
        {
            int year = Pc.GetYear(date);
            int month = Pc.GetMonth(date);
            int day = Pc.GetDayOfMonth(date);

            // فرمت 00 یعنی اگر ماه یک رقمی بود، یک صفر اول آن می‌گذارد
            return $"{year:0000}{separator}{month:00}{separator}{day:00}";
        }

        /// <summary>
        /// تبدیل تاریخ میلادی به رشته تاریخ شمسی به همراه نام روز هفته (مثل شنبه 1404/02/29)
        /// </summary>
        public static string GetPersianDateWithDay(this DateTime date)
        {
            // The Persian week starts on Saturday, so the switch lists Saturday first; every
            // DayOfWeek value is covered, so the empty default is never hit.
            string dayName = date.DayOfWeek switch
            {
                DayOfWeek.Saturday => "شنبه",
                DayOfWeek.Sunday => "یکشنبه",
                DayOfWeek.Monday => "دوشنبه",
                DayOfWeek.Tuesday => "سه‌شنبه",
                DayOfWeek.Wednesday => "چهارشنبه",
                DayOfWeek.Thursday => "پنج‌شنبه",
                DayOfWeek.Friday => "جمعه",
                _ => ""
            };
            return $"{dayName} {date.ToPersianDateString("/")}";
        }

        /// <summary>
        /// تبدیل رشته تاریخ شمسی کاربر (مثال: "1402/10/09", "1402-10-9", "1402/10/09 14:30:00") به DateTime میلادی
        /// </summary>
        public static DateTime? ParseToDateTime(this string dateString)
        {
            // Null, empty or whitespace-only input gives null rather than throwing.
            if (string.IsNullOrWhiteSpace(dateString))
                return null;

            // حذف فاصله‌ها و تقسیم بر اساس / - یا فاصله
            string[] parts = dateString.Split(new[] { '/', '-', ' ' }, StringSplitOptions.RemoveEmptyEntries);

            // اگر حداقل سال، ماه و روز موجود باشد
            if (parts.Length >= 3 &&
                int.TryParse(parts[0], out int year) &&
                int.TryParse(parts[1], out int month) &&
                int.TryParse(parts[2].Substring(0, Math.Min(2, parts[2].Length)), out int day))
            {
                // اگر سال دو رقمی شمسی وارد شده بود (مثل 02 -> 1302)
                if (year < 100)
                    year += 1300;

                // A year below 1800 is treated as Persian; for example, "1402/10/09" becomes
                // Persian year 1402, month 10, day 9. A Gregorian input like "2024-01-05" skips
                // this branch and falls through to the invariant-culture parse below.
                if (year < 1800)
                {
                    try
                    {
                        // Out-of-range parts such as month 13 or day 31 in a 30-day month throw
                        // here; the catch turns that into a null result.
                        // The time of day in the input is dropped, so the result is
                        // always midnight.
                        return Pc.ToDateTime(year, month, day, 0, 0, 0, 0);
                    }
                    catch { return null; }
                }
            }

            // اگر تاریخ شمسی نبود، تلاش برای پارس میلادی استاندارد
            if (DateTime.TryParse(dateString, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime m))
                return m;

            // Input that is neither a valid Persian date nor a parseable Gregorian date gives
            // null.
            return null;
        }

        // ---------------------------------------------------------------------------
        // متدهای اختصاصی ماژول حسابداری برای تولید کد پیشنهادی اسناد (بخش اول و دوم کد)
        // ---------------------------------------------------------------------------

        /// <summary>
        /// تولید پیشوند جستجوی کد سند بر اساس عدد پیشوند و تاریخ شمسی تاریخچه عملیات
        /// </summary>
        public static string GetDailyCodeSearchPrefix(this DateTime date, int prefixNumber)
        {
            // Only the last two digits of the Persian year are kept; for example, prefix 5 on
            // Persian 1403/02/07 gives "5-030207-".
            string yearStr = $"{Pc.GetYear(date) % 100:00}";
            string monthStr = $"{Pc.GetMonth(date):00}";
            string dayStr = $"{Pc.GetDayOfMonth(date):00}";
            return $"{prefixNumber}-{yearStr}{monthStr}{dayStr}-";
        }

        /// <summary>
        /// تولید کد بعدی تحلیلی بر اساس روز و آخرین کد موجود در لیست اسناد
        /// </summary>
        public static string GenerateDailyCode(this DateTime date, int prefixNumber, string lastCode, int counterDigits = 2)
        {
            // The counter restarts at 1 whenever lastCode belongs to another day or prefix, or its
            // suffix is not numeric.
            string prefix = date.GetDailyCodeSearchPrefix(prefixNumber);
            int counter = 1;

            if (!string.IsNullOrWhiteSpace(lastCode) && lastCode.StartsWith(prefix))
            {
                string suffix = lastCode.Substring(prefix.Length);
                if (int.TryParse(suffix, out int lastCounter))
                {
                    counter = lastCounter + 1;
                }
            }

            // With counterDigits 2, counter 7 gives "07"; a counter past 99 still prints in full,
            // such as "100", so codes get longer but are not cut off.
            return prefix + counter.ToString($"D{counterDigits}");
        }
    }
}
