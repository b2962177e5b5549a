/*
 * Exposes two authorized POST endpoints that start synchronization through MasterSyncService on a
 * detached background task and reply at once with a fixed message. Each task opens its own DI
 * scope from the injected scope factory, resolves the sync service from it (and, for single syncs,
 * the QuanobexChatHub context), and disposes the scope when the work ends. A full sync reports its
 * outcome only to the log. A single sync reports over SignalR: an optional ReceiveMessage to the
 * entity's group, then a SyncFinished event to every connected client on success, failure or
 * exception.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using Quanobex.Chat.Infrastructure.Services;
using Quanobex.Chat.Module.Hubs;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;

using Microsoft.Extensions.Logging;

using System.Threading.Tasks;
using System;

namespace Quanobex.Chat.Module.Controllers
{
    [ApiController]
    [Route("api/chat/sync")]
    [Authorize]
    public class ChatSyncController : ControllerBase
    {
        /// <summary>
        /// Held instead of the services themselves because request-scoped services are disposed
        /// once the response is sent, while the background work here outlives the request.
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<ChatSyncController> _logger;

        public ChatSyncController(IServiceScopeFactory scopeFactory, ILogger<ChatSyncController> logger)
        {
            _scopeFactory = scopeFactory;
            _logger = logger;
        }

        /// <summary>
        /// The HTTP reply does not wait for the sync, so the caller learns nothing of its outcome;
        /// a failure shows up only in the error log written in the catch below.
        /// </summary>
        [HttpPost("run-all")]
        public IActionResult RunAllSyncs()
        {
            // فایرفورگت (Fire and forget) برای جلوگیری از تایم‌اوت مرورگر
            _ = Task.Run(async () =>
            {
                // ساخت اسکوپ اختصاصی برای ترد پس‌زمینه
                using (var scope = _scopeFactory.CreateScope())
                {
                    // The try sits inside the using, so a failing sync is logged before the scope
                    // and the services resolved from it are disposed.
                    try
                    {
                        var syncService = scope.ServiceProvider.GetRequiredService<MasterSyncService>();
                        await syncService.RunAllSyncsAsync(false); // همگام‌سازی کلی
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error in RunAllSyncs background task");
                    }
                }
            });

            return Ok(new { message = "همگام‌سازی کلی آغاز شد." });
        }

        [HttpPost("run-single")]
        public IActionResult RunSingleSync([FromQuery] string entityType, [FromQuery] string legacyId, [FromQuery] string entityId)
        {
            // Same detached pattern as run-all; the three query values are captured by the lambda
            // and used after the request has completed.
            _ = Task.Run(async () =>
            {
                using (var scope = _scopeFactory.CreateScope())
                {
                    // Resolved before the try so that the catch block can still send SyncFinished
                    // when the sync service itself fails.
                    var hubContext = scope.ServiceProvider.GetRequiredService<IHubContext<QuanobexChatHub>>();
                    try
                    {
                        var syncService = scope.ServiceProvider.GetRequiredService<MasterSyncService>();

                        // اجرای سینک و دریافت پیام-ها در صورت نیاز
                        var result = await syncService.RunSingleSyncAsync(entityType, legacyId, entityId);

                        if (result.Success)
                        {
                            if (result.SendSignalR && result.SignalRData != null)
                            {
                                // For entityType "Ticket" and entityId "42" the group is
                                // "Ticket_42"; a null part concatenates as empty text, giving
                                // "Ticket_".
                                string groupName = entityType + "_" + entityId;
                                await hubContext.Clients.Group(groupName)
                                    .SendAsync("ReceiveMessage", result.SignalRData);
                            }

                            // Broadcast to all clients, not just the group; hadData copies
                            // SendSignalR as it is, whether or not SignalRData was null.
                            await hubContext.Clients.All.SendAsync("SyncFinished", new
                            {
                                entityType,
                                entityId,
                                hadData = result.SendSignalR,
                                success = true
                            });
                        }
                        else
                        {
                            await hubContext.Clients.All.SendAsync("SyncFinished", new
                            {
                                entityType,
                                entityId,
                                hadData = false,
                                success = false,
                                error = result.ErrorMessage
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // The log line names legacyId, while the client events carry entityId; the
                        // exception text never reaches the client, which gets the fixed message
                        // below.
                        _logger.LogError(ex, $"Error triggering RunSingleSync background task for {entityType}:{legacyId}");
                        await hubContext.Clients.All.SendAsync("SyncFinished", new { entityType, entityId, hadData = false, success = false, error = "خطای غیرمنتظره در سرور" });
                    }
                }
            });

            return Ok(new { message = "درخواست ارسال شد." });
        }
    }
}
