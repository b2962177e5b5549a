/*
 * Reads and writes quality grades for a cargo manifest's items, measured against the grading
 * parameters of the product returned by GetDefaultPosProductAsync. GetManifestGradingMatrixAsync
 * builds parameter columns and one row per matching cargo item, filling each row from any stored
 * CargoItemGrading. SaveManifestGradingAsync takes rows of the same shape back, creates or updates
 * one grading per cargo item, rebuilds its details, and then publishes
 * ManifestGradingCompletedEvent. UpdateGradingDocumentsAsync only replaces the manifest's document
 * URL list. Each method commits through one SaveChangesAsync on the shared TradingDbContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Kernel.Events;
using Quanobex.Trading.Application.DTOs.Grading;
using Quanobex.Trading.Application.Events;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Services
{
    public class CargoGradingService : ICargoGradingService
    {
        private readonly TradingDbContext _dbContext;
        private readonly IEventPublisher _eventPublisher;
        private readonly IProductService _productService;

        public CargoGradingService(TradingDbContext dbContext, IEventPublisher eventPublisher, IProductService productService)
        {
            _dbContext = dbContext;
            _eventPublisher = eventPublisher;
            _productService = productService;
        }

        /// <summary>
        /// Split query loading keeps the nested reception includes (source, shipper, person, and
        /// items) from multiplying into one large joined result set.
        /// </summary>
        public async Task<ManifestGradingMatrixDto> GetManifestGradingMatrixAsync(int manifestId, CancellationToken ct = default)
        {
            var manifest = await _dbContext.CargoManifests
                .Include(m => m.Driver).ThenInclude(d => d.Person)
                .Include(m => m.Vehicle)
                .Include(m => m.Receptions)
                    .ThenInclude(r => r.Source)
                        .ThenInclude(s => s.Shipper)
                            .ThenInclude(sh => sh.Person)
                .Include(m => m.Receptions)
                    .ThenInclude(r => r.Items)
                .AsSplitQuery()
                .FirstOrDefaultAsync(m => m.Id == manifestId, ct);

            if (manifest == null) throw new Exception("سردفتر یافت نشد.");

            var defaultPosProduct = await _productService.GetDefaultPosProductAsync(ct);
            // When no default product is returned, the code falls back to product id 1, and both
            // the parameter columns and the item rows are filtered by that id.
            int targetProductId = defaultPosProduct?.Id ?? 1;

            var parameters = await _dbContext.Set<ProductGradingParameter>()
                .Where(p => p.ProductId == targetProductId)
                .Include(p => p.Options)
                .OrderBy(p => p.SortOrder)
                .ToListAsync(ct);

            var matrix = new ManifestGradingMatrixDto
            {
                ManifestId = manifest.Id,
                ManifestCode = manifest.ManifestCode,
                DriverName = manifest.Driver?.Person?.FullName ?? manifest.TemporaryDriverName ?? "",
                VehiclePlate = manifest.Vehicle?.PlateNumber ?? manifest.TemporaryVehiclePlate ?? "",
                GradingDocumentUrls = manifest.GradingDocumentUrls ?? new List<string>(),
                Parameters = parameters.Select(p => new GradingParameterDto
                {
                    Id = p.Id,
                    Title = p.Title,
                    Options = p.Options.OrderByDescending(o => o.Value).Select(o => o.Value).ToList()
                }).ToList(),
                IsSettledInLegacy = manifest.IsSettledInLegacy
            };

            // Only items of the target product get a row, so items of other products on the same
            // manifest are left out of the matrix.
            var cargoItems = manifest.Receptions.SelectMany(r => r.Items).Where(i => i.ProductId == targetProductId).ToList();
            var cargoItemIds = cargoItems.Select(i => i.Id).ToList();

            var existingGradings = await _dbContext.Set<CargoItemGrading>()
                .Include(g => g.Details)
                .Where(g => cargoItemIds.Contains(g.CargoItemId))
                .ToListAsync(ct);

            foreach (var item in cargoItems)
            {
                // Items with no stored grading still get a row, with Score 0, a null Note, and no
                // selected values.
                var existing = existingGradings.FirstOrDefault(x => x.CargoItemId == item.Id);
                // The name comes from the source title first, then the reception's temporary
                // shipper name, then a fixed placeholder.
                string shipperName = item.CargoReception.Source?.Title ?? item.CargoReception.TemporaryShipperName ?? "نامشخص";
                string mobile = item.CargoReception.Source?.Shipper?.Person?.Mobile ?? "";

                var row = new GradingShipperRowDto
                {
                    CargoItemId = item.Id,
                    ShipperId = item.CargoReception.SourceId ?? 0,
                    ShipperName = shipperName,
                    ShipperMobile = mobile,
                    Score = existing?.Score ?? 0,
                    Note = existing?.Note
                };

                if (existing != null && existing.Details != null)
                {
                    foreach (var d in existing.Details)
                    {
                        // Keyed by parameter id. If two details share a parameter, the later one
                        // overwrites the earlier.
                        row.SelectedValues[d.ParameterId] = d.Value;
                    }
                }
                matrix.Rows.Add(row);
            }

            return matrix;
        }

        public async Task SaveManifestGradingAsync(int manifestId, SaveManifestGradingDto input, CancellationToken ct = default)
        {
            var manifest = await _dbContext.CargoManifests.FirstOrDefaultAsync(m => m.Id == manifestId, ct);
            // A manifest settled in legacy is read-only and throws. A missing manifest does not
            // throw, and its rows are still saved.
            if (manifest != null && manifest.IsSettledInLegacy)
            {
                throw new Exception("این سردفتر صافی خورده است و ارزیابی کیفی آن قابل ویرایش نیست.");
            }

            var cargoItemIds = input.Rows.Select(r => r.CargoItemId).ToList();
            var existingGradings = await _dbContext.Set<CargoItemGrading>()
                .Include(g => g.Details)
                .Where(g => cargoItemIds.Contains(g.CargoItemId))
                .ToListAsync(ct);

            foreach (var row in input.Rows)
            {
                var existing = existingGradings.FirstOrDefault(g => g.CargoItemId == row.CargoItemId);
                // The computed score is the plain sum of the selected values. For example, {3:
                // 2.5, 5: 4} gives 6.5. The client's Score is stored separately and is not checked
                // against this sum.
                decimal calculatedSum = row.SelectedValues.Values.Sum();

                // Lookup is by cargo item id, so each cargo item keeps at most one grading, and
                // saving again updates it instead of adding another.
                if (existing == null)
                {
                    existing = new CargoItemGrading
                    {
                        CargoItemId = row.CargoItemId,
                        Score = row.Score,
                        CalculatedScore = calculatedSum,
                        Note = row.Note
                    };
                    _dbContext.Set<CargoItemGrading>().Add(existing);
                }
                else
                {
                    existing.Score = row.Score;
                    existing.CalculatedScore = calculatedSum;
                    existing.Note = row.Note;
                    // Old details are deleted rather than merged, so a parameter the client omits
                    // disappears from the stored grading.
                    _dbContext.Set<CargoItemGradingDetail>().RemoveRange(existing.Details);
                    existing.Details.Clear();
                }

                // The details are rebuilt from the submitted dictionary, one detail per parameter
                // key.
                foreach (var kv in row.SelectedValues)
                {
                    existing.Details.Add(new CargoItemGradingDetail
                    {
                        ParameterId = kv.Key,
                        Value = kv.Value
                    });
                }
            }

            // All new gradings, updates, and detail deletes commit together in this single save.
            await _dbContext.SaveChangesAsync(ct);
            // The event is raised only after the save succeeds, and it carries just the manifest
            // id.
            await _eventPublisher.PublishAsync(new ManifestGradingCompletedEvent { ManifestId = manifestId });
        }

        public async Task UpdateGradingDocumentsAsync(int manifestId, List<string> urls, CancellationToken ct = default)
        {
            var manifest = await _dbContext.CargoManifests.FirstOrDefaultAsync(m => m.Id == manifestId, ct);
            if (manifest != null)
            {
                // A null list is stored as an empty list. If the manifest does not exist, nothing
                // happens and no error is raised.
                manifest.GradingDocumentUrls = urls ?? new List<string>();
                await _dbContext.SaveChangesAsync(ct);
            }
        }
    }
}
