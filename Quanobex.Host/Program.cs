/*
 * Configures and starts the web host: a Serilog logger, controllers including the shared
 * infrastructure assembly, JWT bearer authentication, and SignalR with user ids taken from the
 * nameid claim. The shared services and the dynamically loaded module services are registered
 * after these. The built app runs the module middleware first, then routing, authentication and
 * authorization, and maps the controllers and the two hubs under /hubs.
 */
using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.IdentityModel.Tokens;
using Quanobex.Chat.Module.Hubs;
using Quanobex.Host.Extensions;
using Quanobex.Identity.Infrastructure.Services;
using Quanobex.Shared.Application;
using Quanobex.Shared.Infrastructure;
using Quanobex.Shared.Infrastructure.Hubs;
using Quanobex.Shared.Kernel;
using Quanobex.Shared.Kernel.Data.Interceptors;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Shared.Kernel.Services;
using Serilog;

// The module loader logs through the static logger, so it exists before AddDynamicModules.
Log.Logger = new LoggerConfiguration()
    .MinimumLevel.Override("Microsoft.EntityFrameworkCore", Serilog.Events.LogEventLevel.Warning)
    .WriteTo.Console().CreateLogger();

var builder = WebApplication.CreateBuilder(args);
// Routes host and framework logging through the static logger configured above.
builder.Host.UseSerilog();

// Some endpoints (the public sales invoice) return entity graphs whose navigations point back.
builder.Services.AddControllers().AddApplicationPart(typeof(SharedInfrastructureMarker).Assembly)
    .AddJsonOptions(o => o.JsonSerializerOptions.ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles);
builder.Services.AddMemoryCache();
builder.Services.AddHttpContextAccessor();
builder.Services.AddScoped<ICurrentUserService, CurrentUserService>();

// Storage, Trading and the SMS service use these, and only Identity registers them.
builder.Services.TryAddScoped<AuditableEntityInterceptor>();
builder.Services.TryAddScoped<IDateTime, SystemDateTime>();
builder.Services.TryAddScoped<IGlobalSettingService, GlobalSettingService>();

var jwt = builder.Configuration.GetSection("JwtSettings");
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(options =>
{
    // Keeps claim names as issued (nameid, unique_name) instead of mapping them to claim type
    // URIs; the hub and NameIdUserIdProvider look up "nameid" by that exact name.
    options.MapInboundClaims = false;
    // Issuer, audience and key must match what TokenService signs with; its
    // GetPrincipalFromExpiredToken reads the same JwtSettings values but skips the lifetime check.
    options.TokenValidationParameters = new TokenValidationParameters
    {
        ValidateIssuer = true,
        ValidIssuer = jwt["Issuer"],
        ValidateAudience = true,
        ValidAudience = jwt["Audience"],
        ValidateIssuerSigningKey = true,
        IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwt["Secret"]!)),
        ValidateLifetime = true,
        NameClaimType = "unique_name"
    };
    // SignalR sends the token in the query string when it connects over WebSockets.
    options.Events = new JwtBearerEvents
    {
        OnMessageReceived = context =>
        {
            var token = context.Request.Query["access_token"];
            // Only paths under /hubs, such as /hubs/chat, take the query token. Elsewhere an
            // access_token parameter is ignored and the token is read from the Authorization
            // header.
            if (!string.IsNullOrEmpty(token) && context.HttpContext.Request.Path.StartsWithSegments("/hubs"))
                context.Token = token;
            return Task.CompletedTask;
        }
    };
});
builder.Services.AddAuthorization();
builder.Services.AddSignalR();
// Replaces SignalR's default provider, which reads the NameIdentifier claim type that these
// unmapped tokens don't carry.
builder.Services.AddSingleton<IUserIdProvider, NameIdUserIdProvider>();

builder.Services.AddSharedKernel();
builder.Services.AddSharedApplicationServices();
builder.Services.AddSharedInfrastructureServices();
builder.Services.AddDynamicModules(builder.Configuration);

var app = builder.Build();

app.UseDynamicModules();
// Routing runs before authentication and authorization so the authorization middleware sees the
// matched endpoint's [Authorize] metadata.
app.UseRouting();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.MapHub<QuanobexAppHub>("/hubs/app");
app.MapHub<QuanobexChatHub>("/hubs/chat");

app.Run();

public partial class Program;

/// <summary>SignalR addresses users by the "nameid" claim the tokens carry.</summary>
class NameIdUserIdProvider : IUserIdProvider
{
    public string? GetUserId(HubConnectionContext connection) => connection.User?.FindFirst("nameid")?.Value;
}
