/*
 * Price update request. It can target listed item ids, or carry ApplyToAllFiltered together with a
 * Filter. It can hold one shared set of prices, or per-item InlineItems alongside IsInlineEdit.
 * ApplyMode defaults to AllInvoices.
 */
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Application.DTOs.Inventory;

public class SetCargoPriceDto
{
    public List<int> CargoItemIds { get; set; } = new();
    public bool ApplyToAllFiltered { get; set; }
    public PriceApplyMode ApplyMode { get; set; } = PriceApplyMode.AllInvoices;
    public CargoInventoryFilterDto? Filter { get; set; }
    public decimal? MinPrice { get; set; }
    public decimal? MaxPrice { get; set; }
    public decimal? DefaultPrice { get; set; }
    /// <summary>
    /// Keys are ints mapped to nullable prices, so an entry can hold null.
    /// </summary>
    public Dictionary<int, decimal?> CategoryPrices { get; set; } = new();
    public List<InlineCargoPriceItemDto>? InlineItems { get; set; }
    public bool IsInlineEdit { get; set; }
}

// آیتم قیمت‌گذاری درون‌خطی برای یک قالی
public class InlineCargoPriceItemDto
{
    public int CargoItemId { get; set; }
    public decimal? MinPrice { get; set; }
    public decimal? MaxPrice { get; set; }
    public decimal? DefaultPrice { get; set; }
    public Dictionary<int, decimal?> CategoryPrices { get; set; } = new();
}
