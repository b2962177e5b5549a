/*
 * Shares sales invoices with customers through messenger links and serves the public pages those
 * links open. A single invoice's link carries its stored PublicToken, which
 * GetPublicInvoiceByTokenAsync matches on. A daily link carries a customer id and date, protected
 * under the "DailyInvoiceLink" purpose, and GetPublicDailyInvoiceByTokenAsync must unprotect it
 * under that same purpose string before it rebuilds a combined invoice for that day. Both share
 * methods pick the chat target the same way, fill the same "Messenger_SalesInvoice_Share" template
 * and turn a false send result into an exception. The file also reassigns the customer on draft
 * invoices and broadcasts viewing events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Kernel.Domain;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.DTOs.Sales;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;
using Microsoft.AspNetCore.DataProtection;

namespace Quanobex.Trading.Infrastructure.Services;
public partial class SalesInvoiceService : ISalesInvoiceService
{
    /// <summary>
    /// When targetId is given, it and provider are used exactly as passed. Otherwise a chat is
    /// chosen from the customer's messengers, and the provider then comes from that entry, so it
    /// can differ from the requested one.
    /// </summary>
    public async Task ShareInvoiceViaMessengerAsync(int id, string provider, string targetId, CancellationToken ct = default)
    {
        var invoice = await _dbContext.SalesInvoices
            .Include(x => x.Customer).ThenInclude(c => c.Person).ThenInclude(p => p.Messengers)
            .FirstOrDefaultAsync(x => x.Id == id, ct);

        // The lookup has no status check, so an invoice in any state can be shared.
        if (invoice == null) throw new Exception("فاکتور یافت نشد.");

        // جستجوی هوشمند برای پیدا کردن مسیر ارسال
        string finalChatId = targetId;
        string finalProvider = provider;

        if (string.IsNullOrWhiteSpace(finalChatId))
        {
            // With no customer or person, no lookup happens and the blank targetId goes on to the
            // messenger service unchanged.
            if (invoice.Customer?.Person != null)
            {
                // The fallbacks run in order: an active entry of the requested provider, else the
                // active default, else any active entry. For example, with provider "telegram" and
                // only an active default entry of another provider, that default entry is chosen.
                var bestMessenger = invoice.Customer.Person.Messengers.FirstOrDefault(m => m.Provider == provider && m.IsActive)
                                 ?? invoice.Customer.Person.Messengers.FirstOrDefault(m => m.IsDefault && m.IsActive)
                                 ?? invoice.Customer.Person.Messengers.FirstOrDefault(m => m.IsActive);

                if (bestMessenger != null)
                {
                    finalChatId = bestMessenger.ChatId;
                    finalProvider = bestMessenger.Provider;
                }
                else
                {
                    throw new Exception("این مشتری هنوز ربات سیستم را فعال نکرده است. لطفاً ابتدا لینک فعال‌سازی را برای او ارسال کنید.");
                }
            }
        }

        // A trailing slash on the stored domain is trimmed so that the path joins with exactly one
        // separator.
        var domain = await _globalSettingService.GetValueAsync<string>("Global.SystemDomain", "http://portal.example", ct);
        var link = $"{domain.TrimEnd('/')}/trading/view/sales-invoice/{invoice.PublicToken}";
        // A linked person's name wins, then the invoice's temporary name, then a fixed generic
        // word.
        var customerName = invoice.Customer?.Person?.FullName ?? invoice.TemporaryCustomerName ?? "مشتری";

        var printHeader = await _settingsService.GetSystemSettingsAsync(ct).ContinueWith(t => t.Result.PrintHeaderTitle);
        // The template key is shared with the daily share, and both supply the same three
        // placeholders: customerName, printHeader and link.
        var t = await _dbContext.SmsTemplates.FirstOrDefaultAsync(t => t.Key == "Messenger_SalesInvoice_Share", ct);

        string parsedMessage;
        // A template that is missing or holds only whitespace falls back to the built-in message
        // below.
        if (t != null && !string.IsNullOrWhiteSpace(t.Template))
        {
            var parameters = new Dictionary<string, string>
            {
                { "customerName", customerName },
                { "printHeader", printHeader },
                { "link", link }
            };
            parsedMessage = Quanobex.Shared.Application.Services.SmsTemplateParser.ParseSimpleMessage(t.Template, parameters);
        }
        else
        {
            parsedMessage = $"جناب {customerName} عزیز\nفاکتور فروش شما از مجموعه «{printHeader}» صادر گردید.\n\nجهت مشاهده و دانلود فاکتور خود روی لینک زیر کلیک کنید:\n{link}\n\nبا تشکر از خرید شما.";
        }

        // The messenger service reports failure as false rather than throwing, so the result is
        // checked here.
        var isSent = await _messengerService.SendMessageAsync(finalProvider, finalChatId, parsedMessage, null, ct);

        if (!isSent)
        {
            throw new Exception($"خطا در ارسال پیام به {finalProvider}. لطفاً از اتصال ربات اطمینان حاصل کنید.");
        }
    }
    /// <summary>
    /// Removing the global query filters widens the search, which is why IsDeleted is checked again
    /// in the predicate. The read is no-tracking because the result is only returned. The invoice
    /// is returned with both settings objects as one anonymous object.
    /// </summary>
    public async Task<object> GetPublicInvoiceByTokenAsync(string token, CancellationToken ct = default)
    {
        var invoice = await _dbContext.SalesInvoices
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Include(x => x.Items)
                .ThenInclude(i => i.CargoItem)
                    .ThenInclude(ci => ci.CargoReception)
                        .ThenInclude(cr => cr.Source)
            .Include(x => x.Payments)
            .Include(x => x.Customer).ThenInclude(c => c.Person)
            .FirstOrDefaultAsync(x => x.PublicToken == token && !x.IsDeleted, ct);

        // The same message covers both an unknown token and a deleted invoice.
        if (invoice == null) throw new Exception("لینک فاکتور نامعتبر یا منقضی شده است.");

        var settings = await _settingsService.GetSalesInvoiceSettingsAsync(ct);
        var systemSettings = await _settingsService.GetSystemSettingsAsync(ct);

        return new { invoice, settings, systemSettings };
    }

    /// <summary>
    /// Builds the daily link token. For customer 42, the input is "42|" followed by the date as
    /// yyyy-MM-dd, so the time of day is dropped. The protected bytes are Base64Url-encoded so that
    /// they fit in a URL path segment.
    /// </summary>
    private string GenerateDailyInvoiceToken(int customerId, DateTime date)
    {
        var protector = _dataProtectionProvider.CreateProtector("DailyInvoiceLink");
        var input = $"{customerId}|{date:yyyy-MM-dd}";
        var bytes = System.Text.Encoding.UTF8.GetBytes(input);
        var encrypted = protector.Protect(bytes);
        return Microsoft.AspNetCore.WebUtilities.WebEncoders.Base64UrlEncode(encrypted);
    }

    public async Task ShareDailyInvoiceViaMessengerAsync(int customerId, DateTime date, string provider, string targetId, CancellationToken ct = default)
    {
        var customer = await _dbContext.Customers
            .Include(c => c.Person).ThenInclude(p => p.Messengers)
            .FirstOrDefaultAsync(c => c.Id == customerId, ct);

        if (customer == null) throw new Exception("مشتری یافت نشد.");

        string finalChatId = targetId;
        string finalProvider = provider;

        // Unlike the single-invoice share, both conditions sit in one test: with no person and a
        // blank targetId, the blank value is passed on unchanged.
        if (string.IsNullOrWhiteSpace(finalChatId) && customer.Person != null)
        {
            var bestMessenger = customer.Person.Messengers.FirstOrDefault(m => m.Provider == provider && m.IsActive)
                             ?? customer.Person.Messengers.FirstOrDefault(m => m.IsDefault && m.IsActive)
                             ?? customer.Person.Messengers.FirstOrDefault(m => m.IsActive);

            if (bestMessenger != null)
            {
                finalChatId = bestMessenger.ChatId;
                finalProvider = bestMessenger.Provider;
            }
            else throw new Exception("این مشتری هنوز به ربات متصل نشده است.");
        }

        // The purpose string used inside GenerateDailyInvoiceToken must stay identical to the one
        // in GetPublicDailyInvoiceByTokenAsync, or issued links stop decoding.
        var token = GenerateDailyInvoiceToken(customerId, date);
        var domain = await _globalSettingService.GetValueAsync<string>("Global.SystemDomain", "http://portal.example", ct);
        var link = $"{domain.TrimEnd('/')}/trading/view/daily-invoice/{token}";

        var printHeader = await _settingsService.GetSystemSettingsAsync(ct).ContinueWith(t => t.Result.PrintHeaderTitle);

        // Only the link and the built-in fallback wording differ from the single-invoice message.
        var t = await _dbContext.SmsTemplates.FirstOrDefaultAsync(t => t.Key == "Messenger_SalesInvoice_Share", ct);

        string parsedMessage;
        if (t != null && !string.IsNullOrWhiteSpace(t.Template))
        {
            var parameters = new Dictionary<string, string>
            {
                { "customerName", customer.Person?.FullName ?? "نامشخص" },
                { "printHeader", printHeader },
                { "link", link }
            };
            parsedMessage = Quanobex.Shared.Application.Services.SmsTemplateParser.ParseSimpleMessage(t.Template, parameters);
        }
        else
        {
            parsedMessage = $"جناب {customer.Person?.FullName ?? "نامشخص"} عزیز\nفاکتور فروش (تجمیعی روزانه) شما از مجموعه «{printHeader}» صادر گردید.\n\nجهت مشاهده و دانلود فاکتور خود روی لینک زیر کلیک کنید:\n{link}\n\nبا تشکر از خرید شما.";
        }

        var isSent = await _messengerService.SendMessageAsync(finalProvider, finalChatId, parsedMessage, null, ct);

        if (!isSent) throw new Exception($"خطا در ارسال پیام به {finalProvider}.");
    }
    /// <summary>
    /// This method reverses GenerateDailyInvoiceToken. Unprotect throws on a token that was altered
    /// or made under another purpose. The Split and Parse steps then expect exactly the "id|date"
    /// layout.
    /// </summary>
    public async Task<object> GetPublicDailyInvoiceByTokenAsync(string token, CancellationToken ct = default)
    {
        var protector = _dataProtectionProvider.CreateProtector("DailyInvoiceLink");
        var encryptedBytes = Microsoft.AspNetCore.WebUtilities.WebEncoders.Base64UrlDecode(token);
        var decrypted = protector.Unprotect(encryptedBytes);
        var input = System.Text.Encoding.UTF8.GetString(decrypted);

        var parts = input.Split('|');
        var customerId = int.Parse(parts[0]);
        var date = DateTime.Parse(parts[1]);

        // The range covers the whole parsed day. For a date of the 5th, DateFrom is 00:00 on the
        // 5th and DateTo is one tick before midnight ending that day. Only the first page of up to
        // 1000 lines is read.
        var filter = new CustomerPricingFilterDto
        {
            CustomerId = customerId,
            DateFrom = date.Date,
            DateTo = date.Date.AddDays(1).AddTicks(-1),
            DocumentType = "Invoice",
            Page = 1,
            PageSize = 1000,
            IgnoreLocationFilter = true
        };

        var pricingResult = await GetCustomerPricingListAsync(filter, ct);
        var items = pricingResult.Data;

        // No lines means no invoice for that day, and it gets the same error as a bad link.
        if (!items.Any()) throw new Exception("فاکتوری برای این تاریخ یافت نشد یا لینک منقضی شده است.");

        // The customer name is taken from the first pricing line.
        var customerName = items.First().CustomerName;

        // Each line becomes a print item keyed by its position, "print_0", "print_1" and so on.
        // packingWeight is true when the net weight equals the gross weight.
        var invoiceItems = items.Select((item, index) => new
        {
            printItemId = $"print_{index}",
            cargoItemId = item.CargoItemId > 0 ? item.CargoItemId : 1,
            productId = item.ProductId,
            productName = item.ProductName,
            shipperName = item.ShipperName,
            quantity = item.Quantity,
            weight = item.Weight,
            netWeight = item.NetWeight,
            grossWeight = item.GrossWeight,
            packingWeight = item.NetWeight == item.GrossWeight,
            unitPrice = item.CurrentPrice,
            lineTotal = item.LineTotal
        }).ToList();

        // The lines are summed first. For example, lines of 100 and 250 give 350, and with a
        // discount of 20 and a worker fee of 10, finalAmount is 340.
        var totalItemsAmount = invoiceItems.Sum(x => x.lineTotal);

        // استخراج آیدی فاکتورها و پرداختی‌های پایه
        var uniqueInvoiceIds = items.Select(x => x.DocumentId).Distinct().ToList();
        var invoices = await _dbContext.SalesInvoices.Include(x => x.Payments)
            .Where(x => uniqueInvoiceIds.Contains(x.Id)).ToListAsync(ct);

        var totalWorkerFee = invoices.Sum(x => x.WorkerFee);
        var totalDiscount = invoices.Sum(x => x.Discount);
        var allPayments = invoices.SelectMany(x => x.Payments).ToList();

        var finalAmount = totalItemsAmount - totalDiscount + totalWorkerFee;

        var customer = await _dbContext.Customers.Include(c => c.Person).FirstOrDefaultAsync(c => c.Id == customerId, ct);

        // Gives the print page an invoice-shaped object. Both date fields hold the parsed day
        // formatted with a 00:00:00 time. Payments are reduced to their amount and a numeric
        // method.
        var dummyInvoice = new
        {
            InvoiceNumber = "روزانه تجمیعی",
            PersianInvoiceDate = date.ToString("yyyy-MM-ddTHH:mm:ss"),
            PersianPrintDate = date.ToString("yyyy-MM-ddTHH:mm:ss"),
            CustomerId = customerId,
            CustomerLegacyId = customer?.Person?.LegacyId ?? 0,
            Customer = new { id = customerId, fullname = customerName },
            CustomerSocialReason = "",
            Items = invoiceItems,
            Payments = allPayments.Select(p => new { amount = p.Amount, method = (int)p.Method }),
            Discount = totalDiscount,
            WorkerFee = totalWorkerFee
        };

        var settings = await _settingsService.GetSalesInvoiceSettingsAsync(ct);
        var systemSettings = await _settingsService.GetSystemSettingsAsync(ct);

        return new
        {
            invoice = dummyInvoice,
            totalItemsAmount,
            finalAmount,
            settings,
            systemSettings
        };
    }
    /// <summary>
    /// Only a draft invoice is changed. A missing invoice or one in any other status returns
    /// without saving.
    /// </summary>
    public async Task UpdateCustomerAsync(int id, int? customerId, string temporaryCustomerName, CancellationToken ct = default)
    {
        var invoice = await _dbContext.SalesInvoices.FirstOrDefaultAsync(i => i.Id == id, ct);
        if (invoice != null && invoice.Status == SalesInvoiceStatus.Draft)
        {
            // Any negative id marks a generic customer: the foreign key is cleared, and a blank
            // name is replaced with a fixed default.
            if (customerId.HasValue && customerId.Value < 0)
            {
                // اگر مشتری جنتریک بود، FK را ست نمی‌کنیم و فقط نام را ثبت می‌کنیم
                invoice.CustomerId = null;
                invoice.TemporaryCustomerName = string.IsNullOrWhiteSpace(temporaryCustomerName) ? "مشتری متفرقه" : temporaryCustomerName;
            }
            else
            {
                // Here the id, which may be null, and the name are stored exactly as given.
                invoice.CustomerId = customerId;
                invoice.TemporaryCustomerName = temporaryCustomerName;
            }
            await _dbContext.SaveChangesAsync(ct);
        }
    }
    /// <summary>
    /// The event goes to every connection under "SystemEvent". isReply only switches the event
    /// name, and the payload carries the invoice id and the caller's display name, username or a
    /// generic fallback.
    /// </summary>
    public async Task NotifyViewingAsync(int id, bool isReply = false, CancellationToken ct = default)
    {
        var username = _currentUserService.DisplayName ?? _currentUserService.Username ?? "یک کاربر";
        var eventName = isReply ? "InvoiceViewingReply" : "InvoiceViewing";
        await _appNotificationService.SendToAllAsync("SystemEvent", new { eventName = eventName, data = new { id, username } });
    }

    private class InheritedGradingTempDto
    {
        public int RequestedCargoItemId { get; set; }
        public decimal Score { get; set; }
        public decimal CalculatedScore { get; set; }
        public DateTime CreatedAt { get; set; }
        public string? GradingParameters { get; set; }
    }
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<int, SemaphoreSlim> _invoiceLocks = new();
}
