/*
 * Filters warehouse inbound records on top of BaseFilterDto by code, source, creation date range,
 * closed state and item Ids, and each criterion is nullable.
 */
using Quanobex.Shared.Application.DTOs;
using System;
using System.Collections.Generic;

namespace Quanobex.Trading.Application.DTOs.Warehouse;

public class WarehouseInboundFilterDto : BaseFilterDto
{
    public string? InboundCode { get; set; }
    public int? SourceId { get; set; } // صاحب کالا
    public DateTime? CreatedAtFrom { get; set; }
    public DateTime? CreatedAtTo { get; set; }
    public bool? IsClosed { get; set; }
    public List<int>? ItemIds { get; set; } // 👇 برای جستجو بر اساس کالاها
}
