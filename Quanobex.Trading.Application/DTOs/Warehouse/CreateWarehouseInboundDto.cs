using System.Collections.Generic;

namespace Quanobex.Trading.Application.DTOs.Warehouse;

/// <summary>
/// A receipt header with its lines; both lists start empty, never null, so callers can add straight
/// away.
/// </summary>
public class CreateWarehouseInboundDto
{
    // سند اصلی
    public string? DriverName { get; set; }
    public string? VehiclePlate { get; set; }
    public string? Description { get; set; }

    // 👇 فقط آدرس فایل های آپلود شده را می گیرد و در دیتابیس ذخیره می کند
    public List<string> DocumentUrls { get; set; } = new();

    // 👇 قلم های رسید
    public List<CreateWarehouseInboundItemDto> Items { get; set; } = new();
}
