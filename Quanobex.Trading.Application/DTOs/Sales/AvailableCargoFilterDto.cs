using Quanobex.Shared.Application.DTOs;
using System;
using System.Collections.Generic;

namespace Quanobex.Trading.Application.DTOs.Sales;

/// <summary>
/// Search filter for cargo available to sell.
/// </summary>
public class AvailableCargoFilterDto : BaseFilterDto
{
    public int? ManifestId { get; set; }

    /// <summary>
    /// ProductIds and ProductId are both present; each is optional.
    /// </summary>
    public List<int>? ProductIds { get; set; }

    public int? ProductId { get; set; }
    public string? Title { get; set; }
    public string? Term { get; set; }
    public int? ShipperId { get; set; }

    /// <summary>
    /// Defaults to true, so cargo with no stock is hidden unless included explicitly.
    /// </summary>
    public bool? HasInventoryOnly { get; set; } = true;

    /// <summary>شامل کردن این ردیف‌ها در لیست حتی اگر موجودی وانبار آن‌ها صفر باشد (مانند ردیف‌های قبلی ایتم‌های ویرایش)</summary>
    public List<int>? IncludeCargoItemIds { get; set; }

    /// <summary>حذف این ردیف‌های خریداری‌شده شده قبلی یا فعلی از لیست</summary>
    public List<int>? ExcludeCargoItemIds { get; set; }

    /// <summary>مکان فعلی مورد نظر که خرید محلی در آن رخ می دهد</summary>
    public int? ExcludeLocationId { get; set; }

    /// <summary>
    /// Reception and cargo dates each form a range whose bounds may be null.
    /// </summary>
    public DateTime? ReceptionDateFrom { get; set; }
    public DateTime? ReceptionDateTo { get; set; }
    public DateTime? CargoDateFrom { get; set; }
    public DateTime? CargoDateTo { get; set; }
}
