/*
 * Driver operations in three groups. The first is driver create, read, update and delete. The
 * second covers shippers linked to a driver: a filtered list, assignment and unassignment, an
 * active list, and a temporary set that is saved and later cleaned up. The third is freight
 * payment requests: a draft is created, then submitted, approved with or without payment, and
 * paid. Save, delete, bulk draft expiry, public token lookup and prediction muting sit alongside.
 */
using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Application.DTOs.Drivers;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Quanobex.Trading.Application.Interfaces
{
    public interface IDriverService
    {
        Task<PagedResultDto<DriverListDto>> GetPagedListAsync(DriverFilterDto filter, CancellationToken cancellationToken = default);
        Task<CreateUpdateDriverDto> GetByIdAsync(int id, CancellationToken cancellationToken = default);
        Task<int> CreateAsync(CreateUpdateDriverDto input, CancellationToken cancellationToken = default);
        Task UpdateAsync(int id, CreateUpdateDriverDto input, CancellationToken cancellationToken = default);
        Task DeleteAsync(int id, CancellationToken cancellationToken = default);

        Task<PagedResultDto<DriverShipperDto>> GetRelatedShippersAsync(DriverShipperFilterDto filter, CancellationToken cancellationToken = default);
        Task AssignShipperAsync(int driverId, int shipperId, CancellationToken cancellationToken = default);
        Task UnassignShipperAsync(int driverId, int shipperId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns a plain list, unlike the paged GetRelatedShippersAsync.
        /// </summary>
        Task<List<DriverShipperDto>> GetActiveShippersAsync(int driverId, CancellationToken cancellationToken = default);
        Task SaveTemporaryShippersAsync(int driverId, SaveTemporaryShippersDto input, CancellationToken cancellationToken = default);
        /// <summary>
        /// Takes no driver id, so the signature does not scope it to one driver.
        /// </summary>
        Task CleanupExpiredTemporaryShippersAsync(CancellationToken ct = default);
        
        // Payment Requests
        Task<PagedResultDto<DriverFreightPaymentListDto>> GetFreightPaymentsAsync(FreightPaymentRequestFilterDto filter, CancellationToken ct = default);
        Task<FreightPaymentDto> GetFreightPaymentByIdAsync(int id, CancellationToken ct = default);
        /// <summary>
        /// Returns the new draft's int id; SubmitFreightPaymentAsync then takes that id.
        /// </summary>
        Task<int> CreateFreightPaymentDraftAsync(CreateFreightPaymentDraftDto input, CancellationToken ct = default);
        Task SubmitFreightPaymentAsync(int id, SubmitFreightPaymentDto input, CancellationToken ct = default);
        Task ApproveFreightPaymentAsync(int id, ApproveFreightPaymentDto input, CancellationToken ct = default);
        /// <summary>
        /// Takes the same ApproveFreightPaymentDto as ApproveFreightPaymentAsync; only the method
        /// differs.
        /// </summary>
        Task ApproveWithoutPaymentAsync(int id, ApproveFreightPaymentDto input, CancellationToken ct = default);
        Task PayFreightPaymentAsync(int id, PayFreightPaymentDto input, CancellationToken ct = default);
        /// <summary>
        /// Takes a nullable id and returns an int, unlike the separate draft and submit calls.
        /// </summary>
        Task<int> SaveFreightPaymentAsync(int? id, FreightPaymentDto input, CancellationToken ct = default);
        Task CancelExpiredFreightPaymentDraftsAsync(CancellationToken ct = default);
        Task DeleteFreightPaymentAsync(int id, CancellationToken ct = default);
        Task<object> GetPublicFreightPaymentByTokenAsync(string token, CancellationToken ct = default);
        /// <summary>
        /// until is nullable, so the signature allows muting without an end time.
        /// </summary>
        Task MutePredictionAsync(int id, DateTime? until, CancellationToken ct = default);
    }
}
