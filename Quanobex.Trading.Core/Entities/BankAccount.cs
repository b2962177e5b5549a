using Quanobex.Shared.Kernel.Domain;
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Core.Entities
{
    /// <summary>
    /// Abstract, so only derived account types are stored.
    /// </summary>
    public abstract class BankAccount : BaseEntity
    {
        public IranianBank BankId { get; set; }
        /// <summary>
        /// Title and BranchName have no initializer and start as null, unlike the other strings.
        /// </summary>
        public string Title { get; set; }
        public string BranchName { get; set; }       // شعبه محل افتتاح حساب (مثلاً شعبه قیام)
        // شماره حساب بانکی (در صورت وجود)
        public string AccountNumber { get; set; } = string.Empty;
        // شماره کارت متصل به حساب بانکی
        public string CardNumber { get; set; } = string.Empty;
        public string Iban { get; set; } = string.Empty;
    }
}
