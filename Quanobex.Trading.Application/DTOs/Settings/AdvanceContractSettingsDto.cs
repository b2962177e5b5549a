/*
 * Holds advance contract defaults: a vendor name and national code, a 10 percent commission, a
 * six-month duration and CodeDigits of 2.
 */
using System.ComponentModel.DataAnnotations;

namespace Quanobex.Trading.Application.DTOs.Settings;

public class AdvanceContractSettingsDto
{
    public string DefaultVendorName { get; set; } = "علی نمونه";
    public string DefaultVendorNationalCode { get; set; } = "0000000000";
    public decimal DefaultCommissionPercentage { get; set; } = 10m;
    public int DefaultDurationMonths { get; set; } = 6;
    public int CodeDigits { get; set; } = 2;
}
