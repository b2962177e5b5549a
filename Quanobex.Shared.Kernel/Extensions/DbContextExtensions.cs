using Microsoft.EntityFrameworkCore;
using System;
using Microsoft.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using Quanobex.Shared.Kernel.Domain;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Quanobex.Shared.Kernel.Extensions
{
    public static class DbContextExtensions
    {

        /// <summary>
        /// این متد تمام جداول قابل حذف نرم را پیدا کرده و فیلتر حذف نرم را به صورت خودکار به آن‌ها اعمال می‌کند
        /// </summary>
        public static void ApplySoftDeleteFilters(this ModelBuilder modelBuilder)
        {
            // پیمایش تمام انتیتی‌های تعریف شده در مدل
            foreach (var entityType in modelBuilder.Model.GetEntityTypes())
            {
                // آیا این انتیتی رابط ISoftDelete را پیاده‌سازی کرده است؟
                if (typeof(ISoftDelete).IsAssignableFrom(entityType.ClrType) &&
                    entityType.BaseType == null) // فقط برای کلاس اصلی و ریشه و مستقل 
                {
                    // فراخوانی متد عمومی داینامیک برای اضافه کردن فیلتر
                    var method = typeof(DbContextExtensions)
                        .GetMethod(nameof(SetSoftDeleteFilter), BindingFlags.NonPublic | BindingFlags.Static)
                        ?.MakeGenericMethod(entityType.ClrType);

                    method?.Invoke(null, new object[] { modelBuilder });
                }
            }
        }

        private static void SetSoftDeleteFilter<TEntity>(ModelBuilder modelBuilder)
            where TEntity : class, ISoftDelete
        {
            modelBuilder.Entity<TEntity>()
                       .HasQueryFilter(e => !e.IsDeleted);
        }

        /// <summary>
        /// متد ایمن برای ذخیره تغییرات که خطاهای قفل دیتابیس را به پیام فارسی تبدیل می‌کند
        /// </summary>
        public static async Task<int> SaveChangesSafeAsync(this DbContext context, CancellationToken ct = default)
        {
            try
            {
                return await context.SaveChangesAsync(ct);
            }
            catch (DbUpdateException ex) when (ex.InnerException is Microsoft.Data.SqlClient.SqlException sqlEx && sqlEx.Number == 547)
            {
                throw new Exception("این اطلاعات در بخش دیگری از سامانه استفاده شده است و در حال حاضر قابل حذف نمی‌باشد.");
            }
        }
    }
}
