/*
 * Adds user id, username and display name criteria to the shared base filter; an unset Id reads as
 * zero.
 */
using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Identity.Application.DTOs;

public class UserFilterDto : BaseFilterDto
{
    public int Id { get; set; }
    public string? Username { get; set; }
    public string? DisplayName { get; set; }
}
