/*
 * Pay request naming which system bank account to use.
 */
namespace Quanobex.Trading.Application.DTOs.Drivers;
public class PayFreightPaymentDto
{
    public int SystemBankAccountId { get; set; }
}
