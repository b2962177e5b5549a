namespace Quanobex.Trading.Application.DTOs.BankAccounts;

/// <summary>
/// Fields shared by person and system bank accounts; BankId is the IranianBank value.
/// </summary>
public class BankAccountDto
{
    public int Id { get; set; }
    public int BankId { get; set; }
    public string BankName { get; set; } = string.Empty;
    public string? Title { get; set; }
    public string AccountNumber { get; set; } = string.Empty;
    public string CardNumber { get; set; } = string.Empty;
    public string Iban { get; set; } = string.Empty;
    public string? BranchName { get; set; }
}
