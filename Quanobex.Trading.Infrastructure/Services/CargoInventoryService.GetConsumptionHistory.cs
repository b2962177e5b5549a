using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Trading.Application.DTOs.Inventory;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Quanobex.Trading.Infrastructure.Services
{
    /// <summary>
    /// Provides cargo inventory management services with support for add, update, remove, and consumption operations.
    /// </summary>
    public partial class CargoInventoryService : ICargoInventoryService
    {
        /// <summary>
        /// Retrieves cargo consumption history based on specified filter criteria.
        /// </summary>
        /// <remarks>Only Sales and Dispatch records are returned, and records belonging to the
        /// completed/settlement person are excluded.</remarks>
        /// <param name="filter">An object containing filter parameters used to narrow down the cargo consumption records returned.</param>
        /// <param name="ct">A cancellation token that can be used to cancel the asynchronous operation.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains one page of the
        /// filtered cargo consumption history with its totals.</returns>
        public async Task<CargoConsumptionResponseDto> GetConsumptionHistoryAsync(
            CargoConsumptionFilterDto filter, CancellationToken ct = default)
        {
            var codes = await _globalSettingService.GetValueAsync("Legacy.SystemCodes", new LegacySystemCodesDto(), ct);
            int completedPersonLegacyId = codes.CompletedPerson.Id;

            var sales = await _dbContext.SalesInvoiceItems.AsNoTracking()
                .Where(i => i.CargoItemId == filter.CargoItemId && i.SalesInvoice.Status != SalesInvoiceStatus.Canceled)
                .Select(i => new CargoConsumptionDto
                {
                    Type = "Sales",
                    DocumentId = i.SalesInvoiceId,
                    DocumentCode = i.SalesInvoice.InvoiceCode,
                    Date = i.SalesInvoice.CreatedAt,
                    CustomerLegacyId = i.SalesInvoice.Customer != null ? i.SalesInvoice.Customer.Person.LegacyId : 0,
                    CustomerName = i.SalesInvoice.Customer != null ? i.SalesInvoice.Customer.Person.FullName : i.SalesInvoice.TemporaryCustomerName,
                    Quantity = i.Quantity,
                    Weight = i.Weight,
                    Price = i.Price,
                    Amount = i.LineTotal
                }).ToListAsync(ct);

            var dispatches = await _dbContext.CargoDispatchItems.AsNoTracking()
                .Where(i => i.CargoItemId == filter.CargoItemId && i.CargoDispatch.Status != CargoDispatchStatus.Canceled)
                .Select(i => new CargoConsumptionDto
                {
                    Type = "Dispatch",
                    DocumentId = i.CargoDispatchId,
                    DocumentCode = i.CargoDispatch.DispatchCode,
                    Date = i.CargoDispatch.CreatedAt,
                    CustomerLegacyId = i.CargoDispatch.Customer.Person.LegacyId,
                    CustomerName = i.CargoDispatch.Customer.Person.FullName,
                    Quantity = i.RequestedQuantity,
                    Weight = i.RequestedWeight,
                    Price = i.Price,
                    Amount = i.Price * i.RequestedWeight
                }).ToListAsync(ct);

            // Entries of the completed/settlement person are accounting-only and are left out.
            var items = sales.Concat(dispatches)
                .Where(x => x.CustomerLegacyId != completedPersonLegacyId)
                .OrderByDescending(x => x.Date)
                .ToList();

            var totalQuantity = items.Sum(x => x.Quantity);
            var totalWeight = items.Sum(x => x.Weight);
            var totalAmount = items.Sum(x => x.Amount);

            return new CargoConsumptionResponseDto
            {
                PagedData = new PagedResultDto<CargoConsumptionDto>
                {
                    Data = items.Skip((filter.Page - 1) * filter.PageSize).Take(filter.PageSize).ToList(),
                    TotalCount = items.Count,
                    Page = filter.Page,
                    PageSize = filter.PageSize
                },
                TotalQuantity = totalQuantity,
                TotalWeight = totalWeight,
                TotalAmount = totalAmount,
                AveragePrice = totalWeight > 0 ? Math.Round(totalAmount / totalWeight, 0) : 0
            };
        }
    }
}
