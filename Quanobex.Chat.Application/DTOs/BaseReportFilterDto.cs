/*
 * Adds tag, unread and follow-up date criteria to the shared paging filter, and report filters
 * such as the account balance filter inherit them.
 */
using System.Collections.Generic;
using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Chat.Application.DTOs
{
    public class BaseReportFilterDto : BaseFilterDto
    {
        public List<int>? TagIds { get; set; }
        public bool? OnlyUnread { get; set; }
        public string? FollowUpDate { get; set; } // فیلتر دقیق تاریخ پیگیری
        /// <summary>
        /// From and To form a string range alongside the exact FollowUpDate.
        /// </summary>
        public string? FollowUpDateFrom { get; set; }
        public string? FollowUpDateTo { get; set; }
    }
}
