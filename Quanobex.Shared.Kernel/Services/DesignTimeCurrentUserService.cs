using System.Collections.Generic;
using System.Linq;

namespace Quanobex.Shared.Kernel.Services
{
    /// <summary>
    /// این سرویس فالس فقط زمانی استفاده می‌شود که  توسط ابزار المتیگریشن اجرا شود
    /// </summary>
    public class DesignTimeCurrentUserService : ICurrentUserService
    {
        /// <summary>
        /// These fixed values describe the migration bot; it has no permissions and no active
        /// locations.
        /// </summary>
        public string UserId => "0"; // User ID برای ربات همیشه 0 است
        public string Username => "MigrationBot"; // نام کاربری برای ربات
        public string DisplayName => "Migration Bot"; // نام کامل برای ربات
        public IEnumerable<string> Permissions => Enumerable.Empty<string>(); // لیست مجوزهای خالی
        public List<int> ActiveLocationIds => new();
    }
}
