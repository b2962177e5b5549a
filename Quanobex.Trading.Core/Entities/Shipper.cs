using Quanobex.Shared.Kernel.Domain;
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Core.Entities;

/// <summary>
/// پروفایل فروشنده (Fx_Ashkhas نسل قدیم)
/// فرد: model Ashkhas خودش dbcontext اشتراکی داره مستقل هست
/// فروشنده باید مستقل از فرد Ashkhas باشه
/// </summary>
public class Shipper : BaseEntity
{
    /// <summary>
    /// Shipper profile for a person; the person record is kept separate from the shipper role.
    /// </summary>
    public int PersonId { get; set; }
    public Person Person { get; set; } = null!;

    // نسل قدیم Fx_Ashkhas
    public int? LegacyFexId { get; set; }

    /// <summary>
    /// Null means no default contract type is set.
    /// </summary>
    public ContractType? DefaultContractType { get; set; }
  
    /// <summary>
    /// The purchase sources, such as mines, that belong to this shipper.
    /// </summary>
    public ICollection<ShipperSource> Sources { get; set; } = new List<ShipperSource>();
}
