/*
 * Cheque status change request that can also carry a settlement date, a system bank account and a
 * description.
 */
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Application.DTOs.Finance;

public class ChangeChequeStatusDto
{
    public ChequeStatus Status { get; set; }
    public DateTime? SettlementDate { get; set; }
    public int? SystemBankAccountId { get; set; }
    public string? Description { get; set; }
}
