/*
 * Declares one getter per trading area's settings, each returning its own settings DTO and taking
 * an optional cancellation token; the interface has no members for writing settings.
 */
using Quanobex.Trading.Application.DTOs.Settings;
using System.Threading.Tasks;

namespace Quanobex.Trading.Application.Interfaces
{
    public interface ITradingSettingsService
    {
        /// <summary>
        /// Each area returns a separate DTO, so callers fetch settings one section at a time rather
        /// than as one combined object.
        /// </summary>
        Task<CargoReceptionSettingsDto> GetCargoReceptionSettingsAsync(System.Threading.CancellationToken cancellationToken = default);
        Task<SalesInvoiceSettingsDto> GetSalesInvoiceSettingsAsync(System.Threading.CancellationToken cancellationToken = default);
        Task<ShipperSettingsDto> GetShipperSettingsAsync(System.Threading.CancellationToken cancellationToken = default);
        Task<CustomerSettingsDto> GetCustomerSettingsAsync(System.Threading.CancellationToken cancellationToken = default);
        Task<DriverSettingsDto> GetDriverSettingsAsync(System.Threading.CancellationToken cancellationToken = default);
        Task<CargoDispatchSettingsDto> GetCargoDispatchSettingsAsync(System.Threading.CancellationToken cancellationToken = default);
        Task<ProductSettingsDto> GetProductSettingsAsync(System.Threading.CancellationToken cancellationToken = default);
        Task<SystemSettingsDto> GetSystemSettingsAsync(System.Threading.CancellationToken cancellationToken = default);
        Task<WarehouseInboundSettingsDto> GetWarehouseInboundSettingsAsync(System.Threading.CancellationToken cancellationToken = default);
        Task<WarehouseIssueSettingsDto> GetWarehouseIssueSettingsAsync(System.Threading.CancellationToken cancellationToken = default);
        Task<LocationTransferSettingsDto> GetLocationTransferSettingsAsync(System.Threading.CancellationToken cancellationToken = default);
        /// <summary>
        /// Unlike the members above, this method and the next name CancellationToken without the
        /// System.Threading prefix, and no using for it appears in this file, so the type must
        /// resolve through a global or implicit using.
        /// </summary>
        Task<FinanceSettingsDto> GetFinanceSettingsAsync(CancellationToken cancellationToken = default);
        Task<AdvanceContractSettingsDto> GetAdvanceContractSettingsAsync(CancellationToken cancellationToken = default);
    }
}
