/*
 * Upserts that write Core entities to the legacy side: receptions, sales invoices, dispatches,
 * financial transactions, warehouse inbounds and issues, and freight payment requests. Unlike the
 * service interfaces, every cancellation token here is required.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Quanobex.Trading.Application.Interfaces
{
    public interface ILegacyTradingGateway
    {
        Task UpsertReceptionToLegacyAsync(Quanobex.Trading.Core.Entities.CargoManifest manifest, CancellationToken ct);
        /// <summary>
        /// Beyond the invoice, the caller supplies the deleted legacy ids, the cash sales person,
        /// title and account, the store account and the transfer person, so these choices come from
        /// the caller.
        /// </summary>
        Task UpsertSalesInvoiceToLegacyAsync(Quanobex.Trading.Core.Entities.SalesInvoice invoice, System.Collections.Generic.List<int> deletedLegacyPardarIds, int cashSalesPersonId, string cashSalesTitle, int cashAccountId, int storeAccountId, int transferPersonId, CancellationToken ct);
        /// <summary>
        /// productLegacyIds maps int keys to int legacy ids, which the caller must build before the
        /// call.
        /// </summary>
        Task UpsertDispatchToLegacyAsync(Quanobex.Trading.Core.Entities.CargoDispatch dispatch, System.Collections.Generic.Dictionary<int, int> productLegacyIds, CancellationToken ct);
        /// <summary>
        /// Account and person ids come from the caller, and sourceLegacyPardarId is optional.
        /// </summary>
        Task UpsertFinancialTransactionToLegacyAsync(Quanobex.Trading.Core.Entities.FinancialTransaction trx, int cashAccountId, int discountAccountId, int transferPersonId, int? sourceLegacyPardarId, CancellationToken ct);
        Task UpsertWarehouseInboundToLegacyAsync(Quanobex.Trading.Core.Entities.WarehouseInbound inbound, CancellationToken ct);
        Task UpsertFreightPaymentRequestToLegacyAsync(Quanobex.Trading.Core.Entities.FreightPaymentRequest request, int cashAccountId, CancellationToken ct);
        Task UpsertWarehouseIssueToLegacyAsync(Quanobex.Trading.Core.Entities.WarehouseIssue issue, CancellationToken ct);
    }
}
