using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Chat.Application.DTOs
{

    /// <summary>
    /// Adds no fields; only the paging from BaseFilterDto applies.
    /// </summary>
    public class InboxFilterDto : BaseFilterDto
    {
        // اینجا فیلتر پیش فرض BaseFilterDto برای صفحه بندی استفاده میشود
    }
}
