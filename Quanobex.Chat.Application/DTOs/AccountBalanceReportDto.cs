/*
 * Carries one row of an account balance report: a person number, several text fields, four decimal
 * amounts and a last transaction date.
 */
namespace Quanobex.Chat.Application.DTOs;

public class AccountBalanceReportDto
{
    public int NoPerson { get; set; }
    public string NameFamily { get; set; } = "";
    public string MoFo { get; set; } = "";
    public string Fax { get; set; } = "";
    public decimal Etebar { get; set; }
    public decimal Bed { get; set; }
    public decimal Bes { get; set; }
    public decimal Monde { get; set; }    // مانده
    /// <summary>
    /// Kept as a string, so whoever fills and reads it decides the date format.
    /// </summary>
    public string LastTransactionDate { get; set; } = "";
}
