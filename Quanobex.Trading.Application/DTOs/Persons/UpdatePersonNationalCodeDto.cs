/*
 * Request body with a single national code, defaulting to an empty string.
 */
namespace Quanobex.Trading.Application.DTOs.Persons;

public class UpdatePersonNationalCodeDto
{
    public string NationalCode { get; set; } = string.Empty;
}
