/*
 * Holds one measured value for one grading parameter, attached to a cargo item's grading record.
 */
using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Trading.Core.Entities
{
    public class CargoItemGradingDetail : BaseEntity
    {
        public int CargoItemGradingId { get; set; }
        public CargoItemGrading CargoItemGrading { get; set; } = null!;

        public int ParameterId { get; set; }
        public ProductGradingParameter Parameter { get; set; } = null!;

        /// <summary>
        /// Raw measured value of the linked parameter.
        /// </summary>
        public decimal Value { get; set; }
    }
}
