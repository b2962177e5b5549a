/*
 * Declares the sales invoice operations: finding cargo available to sell, creating and editing
 * draft invoices, paged listing, syncing draft inventory, customer pricing, and sharing invoices
 * through messengers with token-based public retrieval. Every member is asynchronous and accepts
 * an optional cancellation token. Only the legacy sync member takes the core SalesInvoice entity
 * rather than a DTO.
 */
using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Application.DTOs.Sales;

namespace Quanobex.Trading.Application.Interfaces;

public interface ISalesInvoiceService
{
    Task<AvailableCargoPagedResultDto> GetAvailableCargoItemsAsync(AvailableCargoFilterDto filter, CancellationToken cancellationToken = default);
    Task<SalesInvoiceDetailDto> GetInvoiceByIdAsync(int id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes no invoice data, only a flag that defaults to false, and returns the full detail DTO
    /// of the new draft.
    /// </summary>
    Task<SalesInvoiceDetailDto> CreateDraftInvoiceAsync(bool isSingleSale = false, CancellationToken cancellationToken = default);
    Task UpdateInvoiceAsync(int id, CreateUpdateSalesInvoiceDto input, CancellationToken cancellationToken = default);
    Task DeleteInvoiceAsync(int id, CancellationToken cancellationToken = default);
    Task<List<PosProductDto>> GetPosProductsAsync(CancellationToken cancellationToken = default);
    Task<PagedResultDto<SalesInvoiceListDto>> GetPagedListAsync(SalesInvoiceFilterDto filter, CancellationToken cancellationToken = default);
    Task SyncDraftInventoryAsync(int id, List<DraftInventoryItemDto> items, CancellationToken cancellationToken = default);
    Task CancelExpiredDraftsAsync(CancellationToken cancellationToken = default);
    // Sync
    Task SyncInvoiceToLegacyAsync(Quanobex.Trading.Core.Entities.SalesInvoice invoice, List<int>? deletedPardarIds = null, CancellationToken ct = default);
    Task<CustomerPricingPagedResultDto> GetCustomerPricingListAsync(CustomerPricingFilterDto filter, CancellationToken ct = default);
    Task<CustomerPricingPrintResultDto> GetPricingPrintListAsync(CustomerPricingFilterDto filter, CancellationToken ct = default);
    Task UpdateCustomerPricesBulkAsync(BulkUpdateCustomerPriceDto input, CancellationToken ct = default);
    Task ShareInvoiceViaMessengerAsync(int id, string provider, string targetId, CancellationToken ct = default);
    /// <summary>
    /// Returns object? rather than a typed DTO, so callers must allow for null and read the value
    /// without a compile-time shape.
    /// </summary>
    Task<object?> GetPublicInvoiceByTokenAsync(string token, CancellationToken ct = default);
    /// <summary>
    /// Identifies the daily invoice by customer and date rather than by invoice id, and takes the
    /// same free-string provider and targetId pair as the single-invoice share.
    /// </summary>
    Task ShareDailyInvoiceViaMessengerAsync(int customerId, DateTime date, string provider, string targetId, CancellationToken ct = default);
    Task<object?> GetPublicDailyInvoiceByTokenAsync(string token, CancellationToken ct = default);
    /// <summary>
    /// Both customerId and temporaryCustomerName are nullable, so the signature accepts a
    /// registered customer id, a free-text name, or neither.
    /// </summary>
    Task UpdateCustomerAsync(int id, int? customerId, string? temporaryCustomerName, CancellationToken ct = default);
    Task NotifyViewingAsync(int id, bool isReply = false, CancellationToken ct = default);
}
