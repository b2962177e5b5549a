/*
 * EF Core context of the chat module, holding the conversations with their details, members,
 * viewers and messages, the contacts and their sources, SMS threads, members, messages and
 * deliveries, tags, record tags, follow-ups, action history and the account-balance report rows.
 * All tables go to the Chat schema. The model configuration sets ChatUser's string key, the
 * one-to-one conversation detail, the user links of members, viewers and senders, and the parent
 * links of sources, thread members, SMS messages and deliveries. It adds indexes for lookups by
 * record pair, by person and by legacy number.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Chat.Core.Entities;
using Quanobex.Shared.Kernel.Extensions;

namespace Quanobex.Chat.Infrastructure.Data;

public class ChatDbContext : DbContext
{
    public ChatDbContext(DbContextOptions<ChatDbContext> options) : base(options)
    {
    }

    public DbSet<ChatUser> ChatUsers { get; set; } = null!;
    public DbSet<Conversation> Conversations { get; set; } = null!;
    public DbSet<ConversationDetail> ConversationDetails { get; set; } = null!;
    public DbSet<ConversationMember> ConversationMembers { get; set; } = null!;
    public DbSet<ConversationViewer> ConversationViewers { get; set; } = null!;
    public DbSet<ChatMessage> ChatMessages { get; set; } = null!;
    public DbSet<ChatContact> ChatContacts { get; set; } = null!;
    public DbSet<ChatContactSource> ChatContactSources { get; set; } = null!;
    public DbSet<SmsThread> SmsThreads { get; set; } = null!;
    public DbSet<SmsThreadMember> SmsThreadMembers { get; set; } = null!;
    public DbSet<SmsMessage> SmsMessages { get; set; } = null!;
    public DbSet<SmsMessageDelivery> SmsMessageDeliveries { get; set; } = null!;
    public DbSet<Tag> Tags { get; set; } = null!;
    public DbSet<EntityTag> EntityTags { get; set; } = null!;
    public DbSet<EntityFollowUp> EntityFollowUps { get; set; } = null!;
    public DbSet<EntityActionLog> EntityActionLogs { get; set; } = null!;
    public DbSet<AccountBalanceReportRow> AccountBalanceReportRows { get; set; } = null!;

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // --- Chat Schema ---
        modelBuilder.HasDefaultSchema("Chat");

        // The key is the Identity id string; the handlers and EnsureCurrentChatUserAsync look
        // users up by it with FindAsync.
        modelBuilder.Entity<ChatUser>().HasKey(u => u.Id);

        // Each conversation has at most one detail row, linked back through
        // ConversationDetail.ConversationId.
        modelBuilder.Entity<Conversation>()
            .HasOne(c => c.Detail).WithOne(d => d.Conversation)
            .HasForeignKey<ConversationDetail>(d => d.ConversationId);
        // Fits the context-chat queries, which filter on type, related record type and id, and
        // archive state.
        modelBuilder.Entity<Conversation>()
            .HasIndex(c => new { c.Type, c.RelatedEntityType, c.RelatedEntityId, c.IsArchived });

        // WithMany() without a collection: ChatUser has no navigation back to its memberships,
        // viewings or messages.
        modelBuilder.Entity<ConversationMember>()
            .HasOne(m => m.Member).WithMany().HasForeignKey(m => m.MemberUserId);
        modelBuilder.Entity<ConversationViewer>()
            .HasOne(v => v.Viewer).WithMany().HasForeignKey(v => v.ViewerUserId);
        modelBuilder.Entity<ChatMessage>()
            .HasOne(m => m.Sender).WithMany().HasForeignKey(m => m.SenderUserId);
        modelBuilder.Entity<SmsMessage>()
            .HasOne(m => m.Sender).WithMany().HasForeignKey(m => m.SenderUserId);

        // PersonUpdatedChatContactHandler finds a contact by ExternalPersonId on every event.
        modelBuilder.Entity<ChatContact>().HasIndex(c => c.ExternalPersonId);
        // A contact's sources, a thread's members and messages, and a message's deliveries each
        // hang off their parent through these foreign keys.
        modelBuilder.Entity<ChatContactSource>()
            .HasOne(s => s.Contact).WithMany(c => c.Sources).HasForeignKey(s => s.ChatContactId);
        modelBuilder.Entity<SmsThreadMember>()
            .HasOne(m => m.Thread).WithMany(t => t.Members).HasForeignKey(m => m.SmsThreadId);
        modelBuilder.Entity<SmsMessage>()
            .HasOne(m => m.Thread).WithMany(t => t.Messages).HasForeignKey(m => m.SmsThreadId);
        modelBuilder.Entity<SmsMessageDelivery>()
            .HasOne(d => d.Message).WithMany(m => m.Deliveries).HasForeignKey(d => d.SmsMessageId);

        // Tags, follow-ups and history entries are all read by the (EntityType, EntityId) pair
        // that names a record.
        modelBuilder.Entity<EntityTag>().HasIndex(t => new { t.EntityType, t.EntityId });
        modelBuilder.Entity<EntityFollowUp>().HasIndex(f => new { f.EntityType, f.EntityId });
        modelBuilder.Entity<EntityActionLog>().HasIndex(l => new { l.EntityType, l.EntityId });
        // The sync handler loads rows by LegacyId, for one person or for all.
        modelBuilder.Entity<AccountBalanceReportRow>().HasIndex(r => r.LegacyId);

        // Runs after all entity configuration so the shared soft-delete filters apply to the model
        // built above.
        modelBuilder.ApplySoftDeleteFilters();
    }
}
