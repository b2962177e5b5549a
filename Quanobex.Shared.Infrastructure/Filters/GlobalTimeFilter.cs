/*
 * Times each controller action from just before it runs until next() returns, and logs the
 * action's display name with the elapsed milliseconds.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;

namespace Quanobex.Shared.Infrastructure.Filters;

/// <summary>
/// Logs how long each action took.
/// </summary>
public class GlobalTimeFilter(ILogger<GlobalTimeFilter> logger) : IAsyncActionFilter
{
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var sw = Stopwatch.StartNew();
        // The awaited delegate covers the action and any later action filters, but not the
        // execution of the result.
        await next();
        logger.LogInformation("{Action} در {ElapsedMs}ms اجرا شد.", context.ActionDescriptor.DisplayName, sw.ElapsedMilliseconds);
    }
}
