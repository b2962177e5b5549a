using Quanobex.Shared.Kernel.Domain;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Core.Entities;

/// <summary>
/// فرد — قلب سیستم
/// نسخه Standalone: حذف UserId (احراز هویت در سیستم دیگر)
/// </summary>
public class Person : BaseEntity, ISyncableEntity
{
    // ── شناسه‌های سازگاری با نسل قبل ──
    public int LegacyId { get; set; }

    // ── هویت ──
    public string FullName      { get; set; } = string.Empty;
    /// <summary>
    /// Mobile is required and defaults to empty; national code and address are optional.
    /// </summary>
    public string Mobile        { get; set; } = string.Empty;
    public string? NationalCode { get; set; }
    public string? Address      { get; set; }

    // ── پروفایل‌ها (1-to-0..1) ──
    public Shipper?  ShipperRole  { get; set; }
    /// <summary>
    /// Each role profile is optional, so one person can hold any mix of shipper, driver and
    /// customer roles.
    /// </summary>
    public Driver?   DriverRole   { get; set; }
    public Customer? CustomerRole { get; set; }

    // ── حساب‌های بانکی ──
    public ICollection<PersonBankAccount> BankAccounts { get; set; } = new List<PersonBankAccount>();

    /// <summary>
    /// Optional; null means the birth date is unknown.
    /// </summary>
    public DateTime? BirthDate { get; set; }

    // ── پیام رسان اختصاصی ──
    public ICollection<PersonMessenger> Messengers { get; set; } = new List<PersonMessenger>();

    // ── همگام‌سازی با SQL Server نسل قبل ──
    public bool IsSyncedToLegacy  { get; set; } = false;
    /// <summary>
    /// Set along with IsSyncedToLegacy; null means this record has never been synced.
    /// </summary>
    public DateTime? SyncedAt     { get; set; }

    // ISyncableEntity explicit mapping
    int ISyncableEntity.Id { get => Id; set => Id = value; }
}
