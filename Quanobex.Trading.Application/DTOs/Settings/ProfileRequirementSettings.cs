/*
 * Lists which profile fields are required. Only RequireMobile starts true, and the other four
 * start false.
 */
namespace Quanobex.Trading.Application.DTOs.Settings;

public class ProfileRequirementSettings
{
    public bool RequireNationalCode { get; set; } = false;
    public bool RequireMobile { get; set; } = true;
    public bool RequireBirthDate { get; set; } = false;
    public bool RequireBankAccount { get; set; } = false;
    public bool RequireVehicle { get; set; } = false;
}
