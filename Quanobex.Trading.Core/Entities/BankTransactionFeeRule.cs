using Quanobex.Shared.Kernel.Domain;
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Core.Entities
{
    /// <summary>
    /// Fee rule for one transaction type, optionally narrowed to a single bank.
    /// </summary>
    public class BankTransactionFeeRule : BaseEntity
    {
        public int TransactionTypeId { get; set; }
        public TransactionType TransactionType { get; set; }

        // شماره بانک درگیر در تراکنش که کارمزد متغیر بانکی منفک برای آن تولید می‌شود
        public IranianBank? BankId { get; set; }

        // مبلغ کارمزد
        public decimal FixedAmount { get; set; }
        /// <summary>
        /// Percentage, Min and Max are held as plain values; no calculation or bounds check is done
        /// in this class.
        /// </summary>
        public decimal Percentage { get; set; }
        public decimal MinAmount { get; set; }
        public decimal MaxAmount { get; set; }

        // بازه‌های حجم/مبلغ برای محاسبات پله‌ای
        public decimal StepAmount { get; set; }
        /// <summary>
        /// StepFee goes with each StepAmount band; zero in both means no stepped part.
        /// </summary>
        public decimal StepFee { get; set; }
    }
}
