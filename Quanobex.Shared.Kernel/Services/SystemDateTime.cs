using System;
using System.Net.Http;

namespace Quanobex.Shared.Kernel.Services
{
    public class SystemDateTime : IDateTime
    {
        public DateTime Now => TrueAppTime.TehranTime;
    }

    public static class TrueAppTime
    {
        private static TimeSpan _offset = TimeSpan.Zero;
        private static bool _isSynced = false;
        private static readonly object _lock = new();

        /// <summary>
        /// این متد برای همگام‌سازی اولیه با زمان سرور وب استفاده می‌شود (فقط یک بار صدا زده می‌شود).
        /// </summary>
        public static void InitializeSync()
        {
            // This check runs without the lock so the common path stays cheap; it is repeated
            // inside the lock so concurrent first callers sync only once.
            if (_isSynced) return;
            lock (_lock)
            {
                if (_isSynced) return;
                try
                {
                    using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                    var request = new HttpRequestMessage(HttpMethod.Head, "https://www.time.ir");
                    // This is a blocking HEAD request with a 5-second timeout; the first read of
                    // UtcNow can stall up to that long.
                    var response = client.Send(request);

                    if (response.Headers.Date != null)
                    {
                        // The offset is server time minus local UTC; for example, if the server is
                        // 90 seconds ahead, every later read adds 90 seconds to local UTC.
                        _offset = response.Headers.Date.Value.UtcDateTime - DateTime.UtcNow;
                        _isSynced = true;
                    }
                }
                catch
                {
                    _offset = TimeSpan.Zero;
                    // Any failure falls back to the plain local clock and is never retried for the
                    // life of the process.
                    _isSynced = true; // حتی با خطا هم علامت می‌زنیم تا دیگه به اینترنت وصل نشه
                }
            }
        }

        /// <summary>
        /// زمان جهانی (UTC) جعلی و تصحیح شده سرور وب به صورت بی‌نهایت سریع و بلا‌واسطه
        /// </summary>
        public static DateTime UtcNow
        {
            get
            {
                if (!_isSynced)
                    InitializeSync(); // در اولین درخواست، به صورت تنبل همگام‌سازی می‌شود
                return DateTime.UtcNow.Add(_offset);
            }
        }

        /// <summary>
        /// زمان تهران جعلی و تصحیح شده سرور وب به صورت بی‌نهایت سریع و بلا‌واسطه
        /// </summary>
        public static DateTime TehranTime => UtcNow.AddHours(3.5);
    }
}
