/*
 * Carries a test SMS: the target mobile, a template key, named parameters that start empty, and
 * optional ListParameters holding one dictionary per repeated entry.
 */
using System.Collections.Generic;

namespace Quanobex.Trading.Application.DTOs.Sms;

public class SmsTestRequestDto
{
    public string Mobile { get; set; } = string.Empty;
    public string TemplateKey { get; set; } = string.Empty; // StockThresholdWarning, OrderCreated, FreightPayment, WarehouseReceipt, WarehouseIssue
    public Dictionary<string, string> Parameters { get; set; } = new();
    public List<Dictionary<string, string>>? ListParameters { get; set; } // 👈 پارامترهای حلقه‌ای
}
