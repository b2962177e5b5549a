/*
 * Supplies the Identity module's two menu entries, users and locations, each requiring a
 * permission string that its controller also checks. IsEnabled reads Modules:Identity:EnableMenus
 * on every access and is true when the key is absent. Order 99 ranks this module among the other
 * menu providers.
 */
using Microsoft.Extensions.Configuration;
using Quanobex.Shared.Application.Menus.Interfaces;
using Quanobex.Shared.Application.Menus.Models;

namespace Quanobex.Identity.Module.Menus;

public class IdentityMenuProvider : IModuleMenuProvider
{
    private readonly IConfiguration _configuration;

    public IdentityMenuProvider(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public string ModuleName => "Identity";
    public int Order => 99;
    public bool IsEnabled => _configuration.GetValue("Modules:Identity:EnableMenus", true);

    public List<MenuItem> GetMenus()
    {
        return new List<MenuItem>
        {
            new MenuItem
            {
                // The Ids are fixed strings, and the Order values 1 and 2 rank the two entries
                // within this module.
                Id = "Identity1",
                Title = "مدیریت کاربران",
                Route = "/identity/users",
                Icon = "FaUsers",
                Order = 1,
                RequiredPermissions = new List<string> { "Identity:Register" }
            },
            new MenuItem
            {
                Id = "Identity2",
                Title = "مدیریت مکان‌ها",
                Route = "/identity/locations",
                Icon = "FaMapMarkerAlt",
                Order = 2,
                RequiredPermissions = new List<string> { "Identity:Locations:Manage" }
            }
        };
    }
}
