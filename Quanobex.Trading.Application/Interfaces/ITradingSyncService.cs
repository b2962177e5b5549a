using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Application.DTOs;
using System.Threading;
using System.Threading.Tasks;

namespace Quanobex.Trading.Application.Interfaces
{
    /// <summary>
    /// Pushes base data and documents out to the legacy accounting system.
    /// </summary>
    public interface ITradingSyncService
    {
        /// <summary>
        /// همگام‌سازی داده‌های پایه (کالاها، پرسنل، انبارها و...)
        /// </summary>
        /// <param name="includeCheques">همگام‌سازی اطلاعات چک‌ها در فاز پایه</param>
        Task SyncBaseDataAsync(bool includeCheques = false, CancellationToken cancellationToken = default);

        /// <summary>
        /// همگام‌سازی اسناد در انتظار
        /// </summary>
        Task SyncPendingDocumentsAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// همگام‌سازی فقط اسناد ویرایش شده
        /// </summary>
        Task SyncOnlyEditedDocumentsAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// همگام‌سازی را به صورت بک‌گراند فراخوانی می‌کند
        /// </summary>
        Task TriggerBackgroundSyncAsync(bool onlyEdited = false);

        /// <summary>
        /// Paged list of records that have not been synced yet, driven by a generic filter.
        /// </summary>
        Task<PagedResultDto<PendingSyncRecordDto>> GetPendingRecordsAsync(BaseFilterDto filter, CancellationToken ct = default);

        /// <summary>
        /// Status is returned untyped, so callers must know what shape to expect.
        /// </summary>
        Task<object> GetSyncStatusAsync();
    }
}
