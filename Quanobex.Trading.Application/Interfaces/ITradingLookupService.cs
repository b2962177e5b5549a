/*
 * Declares search and list calls that each return LookupItemDto entries. Every Search method takes
 * a free-text term. Get methods take no argument, except GetPersonMessengersAsync, which takes a
 * personId. The calls cover parties such as shippers, persons, drivers and customers, stock such
 * as products and warehouse items, and finance entries such as banks, cheques, transaction types
 * and fee rules.
 */
using Quanobex.Trading.Application.DTOs.Lookups;
using System.Threading;
using System.Threading.Tasks;

namespace Quanobex.Trading.Application.Interfaces
{
    public interface ITradingLookupService
    {
        Task<System.Collections.Generic.List<LookupItemDto>> SearchShipperSourcesAsync(string term, CancellationToken cancellationToken = default);
        Task<System.Collections.Generic.List<LookupItemDto>> SearchShippersAndSourcesAsync(string term, CancellationToken cancellationToken = default);
        Task<System.Collections.Generic.List<LookupItemDto>> SearchPersonsAsync(string term, CancellationToken cancellationToken = default);
        Task<System.Collections.Generic.List<LookupItemDto>> SearchPersonsWithMobileAsync(string term, CancellationToken cancellationToken = default);
        /// <summary>
        /// Drivers can also be narrowed by the nullable isIncoming, isOutgoing and vehicleTypeId
        /// parameters; each defaults to null, which means that filter is not passed.
        /// </summary>
        Task<System.Collections.Generic.List<LookupItemDto>> SearchDriversAsync(string term, bool? isIncoming = null, bool? isOutgoing = null, int? vehicleTypeId = null, CancellationToken cancellationToken = default);
        Task<System.Collections.Generic.List<LookupItemDto>> SearchVehiclesAsync(string term, CancellationToken cancellationToken = default);
        Task<System.Collections.Generic.List<LookupItemDto>> SearchProductsAsync(string term, CancellationToken cancellationToken = default);
        Task<System.Collections.Generic.List<LookupItemDto>> GetPackagingTypesAsync(CancellationToken cancellationToken = default);
        Task<System.Collections.Generic.List<LookupItemDto>> GetBanksAsync(CancellationToken cancellationToken = default);
        Task<System.Collections.Generic.List<LookupItemDto>> SearchCustomersWithMobileAsync(string term, CancellationToken cancellationToken = default);
        /// <summary>
        /// Carries a forFilter flag that defaults to false; among the lookups, only this method and
        /// SearchFinancialPartiesAsync accept it.
        /// </summary>
        Task<System.Collections.Generic.List<LookupItemDto>> SearchCustomersAsync(string term, bool forFilter = false, CancellationToken cancellationToken = default);
        Task<System.Collections.Generic.List<LookupItemDto>> SearchWarehouseItemsAsync(string term, CancellationToken cancellationToken = default);
        Task<System.Collections.Generic.List<LookupItemDto>> SearchCustomersByAliasAsync(string term, CancellationToken cancellationToken = default);
        Task<System.Collections.Generic.List<LookupItemDto>> SearchAllSourcesAndNonShippersAsync(string term, CancellationToken cancellationToken = default);
        /// <summary>
        /// Takes the same forFilter flag as SearchCustomersAsync, again defaulting to false, so
        /// callers can pick either form of the list with one shared convention.
        /// </summary>
        Task<System.Collections.Generic.List<LookupItemDto>> SearchFinancialPartiesAsync(string term, bool forFilter = false, CancellationToken cancellationToken = default);
        Task<System.Collections.Generic.List<LookupItemDto>> SearchInvoiceAssigneesAsync(string term, CancellationToken cancellationToken = default);
        Task<System.Collections.Generic.List<LookupItemDto>> GetVehicleTypesAsync(CancellationToken cancellationToken = default);
        Task<System.Collections.Generic.List<LookupItemDto>> GetSystemBankAccountsAsync(CancellationToken cancellationToken = default);
        Task<System.Collections.Generic.List<LookupItemDto>> SearchAvailableChequesAsync(string term, CancellationToken cancellationToken = default);
        Task<System.Collections.Generic.List<LookupItemDto>> GetTransactionTypesAsync(CancellationToken cancellationToken = default);
        Task<System.Collections.Generic.List<LookupItemDto>> GetBankTransactionFeeRulesAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// This is the only lookup scoped to a single entity: its results belong to the given
        /// personId, and it takes no search term.
        /// </summary>
        Task<System.Collections.Generic.List<LookupItemDto>> GetPersonMessengersAsync(int personId, CancellationToken cancellationToken = default);
        Task<System.Collections.Generic.List<LookupItemDto>> GetCustomerCategoriesAsync(CancellationToken cancellationToken = default);
    }
}
