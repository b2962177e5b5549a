/*
 * Filters shippers on top of BaseFilterDto. Every criterion is nullable, and DefaultContractTypes
 * holds the enum values as plain ints.
 */
using Quanobex.Shared.Application.DTOs;
using System.Collections.Generic;

namespace Quanobex.Trading.Application.DTOs.Shippers;

public class ShipperFilterDto : BaseFilterDto
{
    public string? Term { get; set; } // جستجو در نام و موبایل
    public string? Mobile { get; set; }
    public string? NationalCode { get; set; }
    public int? LegacyId { get; set; }
    public bool? IsIncompleteOnly { get; set; }
    public List<int>? DefaultContractTypes { get; set; }
}
