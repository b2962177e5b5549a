using Quanobex.Chat.Application.DTOs.Lookups;
using Quanobex.Shared.Application.Interfaces;
using System.Collections.Generic;

namespace Quanobex.Chat.Application.Interfaces
{
    public interface IChatContactLookupService
    {
        /// <summary>
        /// جستجوی مخاطبان بر اساس مقدار ورودی کاربر در فیلد جستجو
        /// </summary>
        Task<List<ChatLookupItemDto>> SearchContactsAsync(string term, CancellationToken ct = default);
    }
}
