using Quanobex.Shared.Kernel.Domain;
using Quanobex.Shared.Kernel.Interfaces;
using System;

namespace Quanobex.Trading.Core.Entities
{
    /// <summary>
    /// Base for every document that is kept per location and marked for sync to the legacy system.
    /// </summary>
    public abstract class BaseDocumentEntity : BaseEntity, IMultiLocationEntity, ISyncableEntity
    {
        // مقدار پیش‌فرض برابر 1 نشان می‌دهد که سند اصلی ایجاد شده در کدام شعبه قرار دارد
        public int LocationId { get; set; } = 1;

        // فیلدهای اختصاصی همگام‌سازی
        public bool IsSyncedToLegacy { get; set; } = false;
        /// <summary>
        /// Stays null until the document has been synced.
        /// </summary>
        public DateTime? SyncedAt { get; set; }

        // بازگرداندن مقدار از کلاس پایه (Inherited) بدون تکرار لفظ new
        int ISyncableEntity.Id { get => base.Id; set => base.Id = value; }
    }
}
