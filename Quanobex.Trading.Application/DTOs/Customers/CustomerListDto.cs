/*
 * Flat read model that joins customer and person fields into one list row; the using supplies
 * CustomerType.
 */
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Application.DTOs.Customers;

/// <summary>
/// A customer row in the list, with the person's details.
/// </summary>
public class CustomerListDto
{
    public int Id { get; set; }
    public int PersonId { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string? Alias { get; set; }
    /// <summary>
    /// Mobile defaults to empty while NationalCode is nullable, so callers check them differently.
    /// </summary>
    public string Mobile { get; set; } = string.Empty;
    public string? NationalCode { get; set; }
    public int LegacyId { get; set; }
    public DateTime? BirthDate { get; set; }
    public int? CategoryId { get; set; }
    public string? CategoryName { get; set; }
    public CustomerType Type { get; set; }
    public bool IsIncomplete { get; set; }
}
