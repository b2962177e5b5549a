/*
 * Builds a printable customer pricing list and records it as a print session. It forces the
 * caller's filter to one page of at most the configured row limit plus one, then fetches rows
 * through GetCustomerPricingListAsync. It rejects oversized results, picks a four-digit code not
 * yet used by a SalePricing session, and saves the row ids in order with that code.
 */
using Quanobex.Trading.Application.DTOs.Sales;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Quanobex.Trading.Infrastructure.Services
{
    public partial class SalesInvoiceService : ISalesInvoiceService
    {
        public async Task<CustomerPricingPrintResultDto> GetPricingPrintListAsync(CustomerPricingFilterDto filter, CancellationToken ct = default)
        {
            var cargoReceptionSettings = await _settingsService.GetCargoReceptionSettingsAsync(ct);
            // A zero or negative setting falls back to 500 rows.
            var maxRows = cargoReceptionSettings.MaxPricingPrintRows > 0
                ? cargoReceptionSettings.MaxPricingPrintRows
                : 500;

            // The caller's filter object is changed here.
            filter.Page = 1;
            // With a 500 limit the page size is 501, so every row fits whenever TotalCount passes
            // the check below.
            filter.PageSize = maxRows + 1;

            var result = await GetCustomerPricingListAsync(filter, ct);
            if (result.TotalCount > maxRows)
                throw new Exception($"تعداد رکوردها ({result.TotalCount}) بیش از حد مجاز ({maxRows} ردیف) است. " +
                    $"لطفاً نتایج را محدودتر کنید.");

            var orderedIds = result.Data.Select(x => x.Uid).ToList();
            // With no rows, no session is saved and the code is empty.
            if (!orderedIds.Any())
                return new CustomerPricingPrintResultDto
                {
                    PrintSessionCode = "",
                    Items = new List<CustomerPricingItemDto>()
                };

            // تولید کد کوتاه ۴ رقمی منحصربه‌فرد
            var random = new Random();
            string shortCode;
            // The upper bound of Next is exclusive, so codes run from 1000 to 9998; a code is
            // redrawn while a SalePricing session already uses it.
            do { shortCode = random.Next(1000, 9999).ToString(); }
            while (await _dbContext.PrintSessions
                .AnyAsync(x => x.ShortCode == shortCode && x.EntityType == "SalePricing", ct));

            var session = new PrintSession
            {
                ShortCode = shortCode,
                EntityType = "SalePricing",
                OrderedIdsJson = System.Text.Json.JsonSerializer.Serialize(orderedIds)
            };
            _dbContext.PrintSessions.Add(session);
            await _dbContext.SaveChangesAsync(ct);

            return new CustomerPricingPrintResultDto
            {
                PrintSessionCode = shortCode,
                Items = result.Data.ToList()
            };
        }

    }
}
