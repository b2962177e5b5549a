/*
 * Carries the customer fields used for both create and update. Required strings start empty rather
 * than null, while optional details stay nullable.
 */
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Application.DTOs.Customers;

public class CreateUpdateCustomerDto
{
    public string FullName { get; set; } = string.Empty;
    public string Mobile { get; set; } = string.Empty;
    public CustomerType Type { get; set; } = CustomerType.InPerson;
    public string? NationalCode { get; set; }
    public string? Address { get; set; }
    /// <summary>
    /// LegacyId is a plain int, so a value the client omits arrives as 0.
    /// </summary>
    public int LegacyId { get; set; }
    public DateTime? BirthDate { get; set; }    // اضافه شده
    public int? CategoryId { get; set; }         // اضافه شده
    public string? Alias { get; set; }
}
