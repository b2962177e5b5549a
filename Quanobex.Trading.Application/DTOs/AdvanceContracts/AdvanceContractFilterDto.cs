/*
 * Filter criteria for advance contracts, extending BaseFilterDto. Each added criterion is
 * nullable, so null leaves it unset, and Statuses and ItemTypes are lists so several values can be
 * given at once.
 */
using System;
using System.Collections.Generic;
using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Trading.Application.DTOs.AdvanceContracts
{
    /// <summary>
    /// مدل فیلترینگ پیشرفته قراردادهای پیش فروش
    /// </summary>
    public class AdvanceContractFilterDto : BaseFilterDto
    {
        public string? ContractCode { get; set; }
        public int? ShipperId { get; set; }

        public List<int>? Statuses { get; set; }

        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }

        public string? Term { get; set; }

        public List<string>? ItemTypes { get; set; }
    }
}
