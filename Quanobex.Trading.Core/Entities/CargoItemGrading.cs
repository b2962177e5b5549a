using Quanobex.Shared.Kernel.Domain;
using System.Collections.Generic;

namespace Quanobex.Trading.Core.Entities
{
    /// <summary>
    /// Grading of a stock line. Score overrides CalculatedScore when it is set.
    /// </summary>
    public class CargoItemGrading : BaseEntity
    {
        public int CargoItemId { get; set; }
        public CargoItem CargoItem { get; set; } = null!;

        // ارزش سیستمی (Override Score)
        public decimal? Score { get; set; }

        // ارزش پایه محاسباتی فرمولی سیستم
        public decimal CalculatedScore { get; set; }

        public string? Note { get; set; }

        // ردیف‌های امتیاز پایه (مثلاً درجه دانه)
        public virtual ICollection<CargoItemGradingDetail> Details { get; set; } = new List<CargoItemGradingDetail>();
    }
}
