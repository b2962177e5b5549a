/*
 * Lookup category for customers, with a display title, a sort position, an optional color and an
 * active flag that defaults to true.
 */
using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Trading.Core.Entities
{
    public class CustomerCategory : BaseEntity
    {
        public string Title { get; set; } = string.Empty;
        public int SortOrder { get; set; }
        public bool IsActive { get; set; } = true;
        public string? ColorHex { get; set; }
    }
}
