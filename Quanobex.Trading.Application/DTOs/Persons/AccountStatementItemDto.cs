namespace Quanobex.Trading.Application.DTOs.Persons;

/// <summary>
/// One local document of a person that the legacy ledger does not have yet. LegacyPardarId is set
/// when the document was synced before and has changed since.
/// </summary>
public class AccountStatementItemDto
{
    public DateTime Date { get; set; }
    public string DocumentType { get; set; } = string.Empty;
    public int DocumentId { get; set; }
    public string DocumentCode { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public int? LegacyPardarId { get; set; }
}
