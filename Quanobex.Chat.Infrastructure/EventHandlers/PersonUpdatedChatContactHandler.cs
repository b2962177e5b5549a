/*
 * Upserts the chat contact for a person update. The contact is found by ExternalPersonId together
 * with its sources, or a new one is added. The copied person fields are overwritten, and the
 * source list is replaced by the event's list before one save.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Chat.Core.Entities;
using Quanobex.Chat.Infrastructure.Data;
using Quanobex.Shared.Kernel.Events;

namespace Quanobex.Chat.Infrastructure.EventHandlers;

/// <summary>
/// Keeps one chat contact per Trading person (the SMS recipients), with the person's sources.
/// </summary>
public class PersonUpdatedChatContactHandler(ChatDbContext db) : IIntegrationEventHandler<PersonUpdatedIntegrationEvent>
{
    public async Task HandleAsync(PersonUpdatedIntegrationEvent integrationEvent)
    {
        var contact = await db.ChatContacts.Include(c => c.Sources)
            .FirstOrDefaultAsync(c => c.ExternalPersonId == integrationEvent.PersonId);
        if (contact == null)
        {
            contact = new ChatContact { ExternalPersonId = integrationEvent.PersonId };
            db.ChatContacts.Add(contact);
        }
        contact.LegacyId = integrationEvent.LegacyId;
        contact.FullName = integrationEvent.FullName;
        contact.Mobile = integrationEvent.Mobile;
        contact.NationalCode = integrationEvent.NationalCode;
        contact.Roles = integrationEvent.Roles;

        // Old sources are removed and the event's added fresh, so a source dropped from the person
        // disappears; a null Sources list removes them all.
        db.ChatContactSources.RemoveRange(contact.Sources.ToList());
        foreach (var source in integrationEvent.Sources ?? new())
            db.ChatContactSources.Add(new ChatContactSource { Contact = contact, ExternalSourceId = source.SourceId, LegacyId = source.LegacyId, Title = source.Title });
        await db.SaveChangesAsync();
    }
}
