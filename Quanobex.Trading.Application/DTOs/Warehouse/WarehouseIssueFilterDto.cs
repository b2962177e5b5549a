/*
 * Filters warehouse issues by code, source, receiver name, item Ids and two separate date ranges,
 * and all criteria are nullable.
 */
using Quanobex.Shared.Application.DTOs;
using System;
using System.Collections.Generic;

namespace Quanobex.Trading.Application.DTOs.Warehouse;

public class WarehouseIssueFilterDto : BaseFilterDto
{
    public string? IssueCode { get; set; }
    public int? SourceId { get; set; } // طرف حساب یا صاحب انبار
    /// <summary>
    /// CreatedAtFrom and CreatedAtTo filter on creation time, while the PreInvoiceDate pair below
    /// filters on the pre-invoice date.
    /// </summary>
    public DateTime? CreatedAtFrom { get; set; }
    public DateTime? CreatedAtTo { get; set; }
    public DateTime? PreInvoiceDateFrom { get; set; }
    public DateTime? PreInvoiceDateTo { get; set; }
    public string? ReceiverName { get; set; }

    // 👇 فیلتر بر اساس کالاها
    public List<int>? ItemIds { get; set; }
}
