/*
 * Declares two SMS sends, one through a template and one raw, each returning a bool.
 */
using Quanobex.Trading.Application.DTOs.Sms;

namespace Quanobex.Trading.Application.Interfaces;

public interface ISmsTestService
{
    Task<bool> SendByTemplateAsync(SmsTestRequestDto request);
    Task<bool> RawSendAsync(RawSmsRequestDto request);
}
