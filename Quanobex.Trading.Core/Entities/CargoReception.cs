/*
 * Groups one manifest's cargo items by optional shipper source and contract type.
 * CargoManifest.ReEvaluateStatus flattens the Items of every reception to decide whether the
 * manifest is closed.
 */
using Quanobex.Shared.Kernel.Domain;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Trading.Core.Enums;
using System.Collections.Generic;

namespace Quanobex.Trading.Core.Entities
{
    public class CargoReception : Quanobex.Shared.Kernel.Domain.BaseEntity
    {
        /// <summary>
        /// Required parent manifest; each reception belongs to exactly one.
        /// </summary>
        public int ManifestId { get; set; }
        public CargoManifest Manifest { get; set; } = null!;

        public int? SourceId { get; set; }
        public ShipperSource? Source { get; set; }

        public string? TemporaryShipperName { get; set; }

        public ContractType ContractType { get; set; }

        // متعلقات تفکیک شده از مِین 
        public ICollection<CargoItem> Items { get; set; } = new List<CargoItem>();        
    }
}
