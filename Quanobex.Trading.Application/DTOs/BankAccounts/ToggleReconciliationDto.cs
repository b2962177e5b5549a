/*
 * Carries one Uid and account id with the requested IsReconciled value.
 */
namespace Quanobex.Trading.Application.DTOs.BankAccounts;

public class ToggleReconciliationDto
{
    public string Uid { get; set; } = string.Empty;
    public int AccountId { get; set; }
    public bool IsReconciled { get; set; }
}
