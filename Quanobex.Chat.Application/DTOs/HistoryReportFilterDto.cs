/*
 * Filters a history timeline by entity, title, action and follow-up date ranges, tag title, action
 * types and acting user, on top of the shared paging filter.
 */
using System;
using System.Collections.Generic;
using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Chat.Application.DTOs
{
    public class HistoryReportFilterDto : BaseFilterDto
    {
        public string? EntityType { get; set; }
        public string? EntityId { get; set; }
        /// <summary>
        /// LegacyId is a string here, unlike the nullable int in the account balance filter.
        /// </summary>
        public string? LegacyId { get; set; }
        public string? Title { get; set; }

        // فیلترهای تاریخ با نام‌های قبلی
        public DateTime? ActionFromDate { get; set; }
        public DateTime? ActionToDate { get; set; }
        public DateTime? FollowUpFromDate { get; set; }
        public DateTime? FollowUpToDate { get; set; }
        public string? TagTitle { get; set; }
        public List<string>? ActionTypes { get; set; }

        public string? ActorUserId { get; set; }
    }
}
