/*
 * Module contract: a module registers its services before the host is built, then configures the
 * pipeline of the built app.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Quanobex.Shared.Kernel.Interfaces;

public interface IModule
{
    string Name { get; }
    void RegisterServices(IServiceCollection services, IConfiguration configuration);
    void Configure(IApplicationBuilder app);
}
