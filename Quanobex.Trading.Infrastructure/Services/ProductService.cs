/*
 * Provides product lookup, create, update and delete operations over the Entity Framework context,
 * plus synchronization with a legacy SQL Server database through Dapper. Each write path saves
 * through the shared DbContext and then broadcasts a "LookupDataChanged"/"Products" notification.
 * The IsPosDefault and IsSingleSaleDefault flags are kept exclusive: the private unset helpers
 * clear the flag on currently flagged tracked products, and the caller's later SaveChangesAsync
 * commits those changes together with its own. Legacy import matches rows by code and then by
 * converted name. Single-product export returns the legacy code, either the one it was given or
 * the newly inserted identity.
 */
using Quanobex.Trading.Application.DTOs.Products;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Infrastructure.Data;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Kernel.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Data.SqlClient;
using Dapper;
using System.Data;

namespace Quanobex.Trading.Infrastructure.Services;

public class ProductService : IProductService
{
    private readonly TradingDbContext _dbContext;
    /// <summary>
    /// Supplies the legacy connection string, fetched again on each sync call.
    /// </summary>
    private readonly ILegacyConnectionFactory _legacyFactory;
    /// <summary>
    /// Receives the "LookupDataChanged"/"Products" broadcast after each successful write or sync.
    /// </summary>
    private readonly Quanobex.Shared.Application.Interfaces.IAppNotificationService _appNotificationService;
    private readonly ILogger<ProductService> _logger;

    public ProductService(
        TradingDbContext dbContext,
        ILegacyConnectionFactory legacyFactory,
        Quanobex.Shared.Application.Interfaces.IAppNotificationService appNotificationService,
        ILogger<ProductService> logger)
    {
        _dbContext = dbContext;
        _legacyFactory = legacyFactory;
        _appNotificationService = appNotificationService;
        _logger = logger;
    }

    /// <summary>
    /// Applies each filter only when its value is present, sorts, then pages in memory over the
    /// full ordered ID list. For example, Page 3 with PageSize 20 skips 40 IDs and takes the next
    /// 20; with 95 matches the page holds positions 41 to 60 and TotalCount is 95.
    /// </summary>
    public async Task<Quanobex.Shared.Application.DTOs.PagedResultDto<ProductListDto>> GetPagedListAsync(ProductFilterDto filter, CancellationToken ct = default)
    {
        var query = _dbContext.Products.AsNoTracking().AsQueryable();

        if (filter.LegacyId.HasValue)
            query = query.Where(p => p.LegacyId == filter.LegacyId.Value);

        if (!string.IsNullOrWhiteSpace(filter.Name))
            query = query.Where(p => p.Name.Contains(filter.Name));

        if (filter.IsPosDefault.HasValue)
            query = query.Where(p => p.IsPosDefault == filter.IsPosDefault.Value);

        if (filter.IsSingleSaleDefault.HasValue)
            query = query.Where(p => p.IsSingleSaleDefault == filter.IsSingleSaleDefault.Value);

        if (filter.SortOrderFrom.HasValue)
            query = query.Where(p => p.SortOrder >= filter.SortOrderFrom.Value);

        if (filter.SortOrderTo.HasValue)
            query = query.Where(p => p.SortOrder <= filter.SortOrderTo.Value);

        if (filter.ShowInOpenInventory.HasValue)
            query = query.Where(p => p.ShowInOpenInventory == filter.ShowInOpenInventory.Value);

        // The enum is cast to int so it can be compared with the filter's integer value inside the
        // query.
        if (filter.ControlMethod.HasValue)
            query = query.Where(p => (int)p.ControlMethod == filter.ControlMethod.Value);

        // Matching is by exact lowercase text. ["true","null"] returns rows that are true or
        // unset, while a list holding only unrecognized values sets all three flags false and
        // matches no rows.
        if (filter.AllowNegativeInventoryStates != null && filter.AllowNegativeInventoryStates.Any())
        {
            bool wantsTrue = filter.AllowNegativeInventoryStates.Contains("true");
            bool wantsFalse = filter.AllowNegativeInventoryStates.Contains("false");
            bool wantsNull = filter.AllowNegativeInventoryStates.Contains("null");

            query = query.Where(p => (wantsTrue && p.AllowNegativeInventory == true) || 
                                     (wantsFalse && p.AllowNegativeInventory == false) || 
                                     (wantsNull && p.AllowNegativeInventory == null));
        }

        if (!string.IsNullOrWhiteSpace(filter.SortBy))
        {
            // SortBy is lowercased first, so "Name" and "name" both sort by name. Any unrecognized
            // key falls back to LegacyId, still honoring SortDescending.
            query = filter.SortBy.ToLower() switch
            {
                "legacyid" => filter.SortDescending ? query.OrderByDescending(p => p.LegacyId) : query.OrderBy(p => p.LegacyId),
                "name" => filter.SortDescending ? query.OrderByDescending(p => p.Name) : query.OrderBy(p => p.Name),
                "sortorder" => filter.SortDescending ? query.OrderByDescending(p => p.SortOrder) : query.OrderBy(p => p.SortOrder),
                "isposdefault" => filter.SortDescending ? query.OrderByDescending(p => p.IsPosDefault) : query.OrderBy(p => p.IsPosDefault),
                "issinglesaledefault" => filter.SortDescending ? query.OrderByDescending(p => p.IsSingleSaleDefault) : query.OrderBy(p => p.IsSingleSaleDefault),
                "allownegativeinventory" => filter.SortDescending ? query.OrderByDescending(p => p.AllowNegativeInventory) : query.OrderBy(p => p.AllowNegativeInventory),
                _ => filter.SortDescending ? query.OrderByDescending(p => p.LegacyId) : query.OrderBy(p => p.LegacyId)
            };
        }
        else
        {
            // Default sort by code (LegacyId)
            query = query.OrderBy(p => p.LegacyId);
        }

        // 1. Fetch page IDs
        var pagedIds = await query.Select(p => p.Id).ToListAsync(ct);
        // The count comes from the materialized ID list, so it reflects every filtered row, not
        // just the current page.
        var totalCount = pagedIds.Count;
        var pageIdsList = pagedIds.Skip((filter.Page - 1) * filter.PageSize).Take(filter.PageSize).ToList();

        // A page past the end, such as Page 6 with PageSize 20 and 95 matches, skips all IDs. It
        // returns the counts with Data left unset, and the entity query below is skipped.
        if (!pageIdsList.Any())
        {
            return new Quanobex.Shared.Application.DTOs.PagedResultDto<ProductListDto>
            {
                TotalCount = totalCount,
                Page = filter.Page,
                PageSize = filter.PageSize
            };
        }

        // 2. Fetch full entities
        var entities = await _dbContext.Products
            .Where(p => pageIdsList.Contains(p.Id))
            .ToListAsync(ct);

        // The Contains query returns rows in no guaranteed order, so joining from pageIdsList
        // restores the sorted page order.
        var data = pageIdsList
            .Join(entities, id => id, r => r.Id, (id, r) => r)
            .ToList()
            .Select(p => new ProductListDto
            {
                Id = p.Id,
                LegacyId = p.LegacyId,
                Name = p.Name,
                SortOrder = p.SortOrder,
                IsPosDefault = p.IsPosDefault,
                IsSingleSaleDefault = p.IsSingleSaleDefault,
                AllowNegativeInventory = p.AllowNegativeInventory,
                ControlMethod = (int)p.ControlMethod,
                ImageUrl = p.ImageUrl,
                ShowInOpenInventory = p.ShowInOpenInventory
            })
            .ToList();

        return new Quanobex.Shared.Application.DTOs.PagedResultDto<ProductListDto>
        {
            Data = data,
            TotalCount = totalCount,
            Page = filter.Page,
            PageSize = filter.PageSize
        };
    }

    /// <summary>
    /// Throws when no product has this key. The returned DTO carries no Id, so callers must keep
    /// the id they passed.
    /// </summary>
    public async Task<CreateUpdateProductDto> GetByIdAsync(int id, CancellationToken ct = default)
    {
        // FindAsync returns an already tracked instance when there is one, before it queries the
        // database.
        var product = await _dbContext.Products.FindAsync(new object[] { id }, ct);
        if (product == null)
        {
            _logger.LogWarning("محصول با شناسه {ProductId} یافت نشد.", id);
            throw new Exception("محصول یافت نشد.");
        }

        return new CreateUpdateProductDto
        {
            LegacyId = product.LegacyId,
            Name = product.Name,
            SortOrder = product.SortOrder,
            IsPosDefault = product.IsPosDefault,
            IsSingleSaleDefault = product.IsSingleSaleDefault,
            AllowNegativeInventory = product.AllowNegativeInventory,
            ControlMethod = (int)product.ControlMethod,
            ImageUrl = product.ImageUrl,
            ShowInOpenInventory = product.ShowInOpenInventory
        };
    }

    /// <summary>
    /// Uses the converted name as the uniqueness key. An active product with that name causes an
    /// exception. A soft-deleted one is restored and overwritten with the input fields, keeping its
    /// existing LegacyId and Name, and its Id is returned instead of a new row being inserted.
    /// </summary>
    public async Task<int> CreateAsync(CreateUpdateProductDto input, CancellationToken ct = default)
    {
        _logger.LogInformation("درخواست ثبت محصول جدید: {ProductName}", input.Name);
        try
        {
            // Clearing other defaults only updates tracked entities. The change is committed by
            // whichever SaveChangesAsync below runs, whether on the restore path or the insert
            // path.
            if (input.IsPosDefault)
            {
                await UnsetDefaultPosProductAsync(ct);
            }

            if (input.IsSingleSaleDefault)
            {
                await UnsetDefaultSingleSaleProductAsync(ct);
            }

            // Duplicate prevention: check if a product with the same name already exists
            var safeName = input.Name.ToPersianString();
            // IgnoreQueryFilters is needed so that soft-deleted rows are found and can be restored
            // rather than duplicated.
            var existing = await _dbContext.Products.IgnoreQueryFilters()
                .FirstOrDefaultAsync(p => p.Name == safeName, ct);

            if (existing != null)
            {
                if (existing.IsDeleted)
                {
                    // Restore the deleted record
                    existing.IsDeleted = false;
                    existing.SortOrder = input.SortOrder;
                    existing.IsPosDefault = input.IsPosDefault;
                    existing.IsSingleSaleDefault = input.IsSingleSaleDefault;
                    existing.AllowNegativeInventory = input.AllowNegativeInventory;
                    existing.ControlMethod = (Quanobex.Trading.Core.Enums.InventoryControlMethod)input.ControlMethod;
                    existing.ImageUrl = input.ImageUrl;
                    existing.ShowInOpenInventory = input.ShowInOpenInventory;

                    await _dbContext.SaveChangesAsync(ct);

                    await _appNotificationService.SendToAllAsync("LookupDataChanged", "Products");
                    _logger.LogInformation("محصول حذف شده {ProductId} با نام {ProductName} مجدداً بازیابی شد.", existing.Id, safeName);
                    return existing.Id;
                }
                else
                {
                    throw new Exception("این محصول قبلاً ثبت شده است.");
                }
            }

            // New rows start with IsSyncedToLegacy false. LegacyId is taken from the input as
            // given.
            var product = new Product
            {
                LegacyId = input.LegacyId,
                Name = safeName,
                SortOrder = input.SortOrder,
                IsPosDefault = input.IsPosDefault,
                IsSingleSaleDefault = input.IsSingleSaleDefault,
                AllowNegativeInventory = input.AllowNegativeInventory,
                ControlMethod = (Quanobex.Trading.Core.Enums.InventoryControlMethod)input.ControlMethod,
                ImageUrl = input.ImageUrl,
                ShowInOpenInventory = input.ShowInOpenInventory,
                IsSyncedToLegacy = false
            };

            _dbContext.Products.Add(product);
            await _dbContext.SaveChangesAsync(ct);

            await _appNotificationService.SendToAllAsync("LookupDataChanged", "Products");

            // The Id is filled in by SaveChangesAsync, so it is read only after the save.
            return product.Id;
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Throws when the id is missing. All editable fields are overwritten from the input, and
    /// IsSyncedToLegacy is cleared on every update.
    /// </summary>
    public async Task UpdateAsync(int id, CreateUpdateProductDto input, CancellationToken ct = default)
    {
        var product = await _dbContext.Products.FindAsync(new object[] { id }, ct);
        if (product == null)
        {
            throw new Exception("محصول یافت نشد.");
        }

        try
        {
            // Other defaults are cleared only when the flag turns on. When this product is already
            // the default, the helper is skipped, because its query would otherwise pick up this
            // tracked product and reset it.
            if (input.IsPosDefault && !product.IsPosDefault)
            {
                await UnsetDefaultPosProductAsync(ct);
            }

            if (input.IsSingleSaleDefault && !product.IsSingleSaleDefault)
            {
                await UnsetDefaultSingleSaleProductAsync(ct);
            }

            product.LegacyId = input.LegacyId;
            // The name goes through the same ToPersianString conversion as in CreateAsync. No
            // duplicate-name check happens here.
            product.Name = input.Name.ToPersianString();
            product.SortOrder = input.SortOrder;
            product.IsPosDefault = input.IsPosDefault;
            product.IsSingleSaleDefault = input.IsSingleSaleDefault;
            product.AllowNegativeInventory = input.AllowNegativeInventory;
            product.ControlMethod = (Quanobex.Trading.Core.Enums.InventoryControlMethod)input.ControlMethod;
            product.ImageUrl = input.ImageUrl;
            product.ShowInOpenInventory = input.ShowInOpenInventory;
            product.IsSyncedToLegacy = false;

            await _dbContext.SaveChangesAsync(ct);

            await _appNotificationService.SendToAllAsync("LookupDataChanged", "Products");
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Refuses deletion while any CargoItems row references the product. When the id is unknown,
    /// nothing is removed, logged or broadcast.
    /// </summary>
    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        var hasCargoRecords = await _dbContext.CargoItems.AnyAsync(c => c.ProductId == id, ct);
        if (hasCargoRecords)
        {
            throw new Exception("این محصول در سوابق موجودی و بار استفاده شده و قابل حذف نمی‌باشد.");
        }

        var entity = await _dbContext.Products.FindAsync(new object[] { id }, ct);
        if (entity != null)
        {
            try
            {
                _dbContext.Products.Remove(entity);
                await _dbContext.SaveChangesAsync(ct);
                _logger.LogInformation("محصول {ProductId} حذف شد.", id);

                await _appNotificationService.SendToAllAsync("LookupDataChanged", "Products");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "خطا در حذف محصول {ProductId}", id);
                throw;
            }
        }
    }

    /// <summary>
    /// Returns the first product flagged as POS default. If none is flagged, it returns the product
    /// with the lowest Id, and it returns null only when the query finds no products at all.
    /// </summary>
    public async Task<ProductListDto?> GetDefaultPosProductAsync(CancellationToken ct = default)
    {
        var entity = await _dbContext.Products.AsNoTracking()
            .Where(p => p.IsPosDefault)
            .FirstOrDefaultAsync(ct);

        if (entity == null)
        {
            entity = await _dbContext.Products.AsNoTracking()
                .OrderBy(p => p.Id)
                .FirstOrDefaultAsync(ct);
        }

        if (entity == null) return null;

        return new ProductListDto
        {
            Id = entity.Id,
            LegacyId = entity.LegacyId,
            Name = entity.Name,
            SortOrder = entity.SortOrder,
            IsPosDefault = entity.IsPosDefault,
            IsSingleSaleDefault = entity.IsSingleSaleDefault,
            AllowNegativeInventory = entity.AllowNegativeInventory,
            ControlMethod = (int)entity.ControlMethod,
            ImageUrl = entity.ImageUrl
        };
    }

    /// <summary>
    /// Uses the same fallback as GetDefaultPosProductAsync, but keyed on IsSingleSaleDefault.
    /// </summary>
    public async Task<ProductListDto?> GetSingleSaleDefaultProductAsync(CancellationToken ct = default)
    {
        var entity = await _dbContext.Products.AsNoTracking()
            .Where(p => p.IsSingleSaleDefault)
            .FirstOrDefaultAsync(ct);

        if (entity == null)
        {
            entity = await _dbContext.Products.AsNoTracking()
                .OrderBy(p => p.Id)
                .FirstOrDefaultAsync(ct);
        }

        if (entity == null) return null;

        return new ProductListDto
        {
            Id = entity.Id,
            LegacyId = entity.LegacyId,
            Name = entity.Name,
            SortOrder = entity.SortOrder,
            IsPosDefault = entity.IsPosDefault,
            IsSingleSaleDefault = entity.IsSingleSaleDefault,
            AllowNegativeInventory = entity.AllowNegativeInventory,
            ControlMethod = (int)entity.ControlMethod,
            ImageUrl = entity.ImageUrl
        };
    }

    /// <summary>
    /// Imports legacy rows into the local table and saves once at the end. Any failure is logged
    /// and swallowed, so callers cannot tell success from failure except through the logs and the
    /// notification, which is sent only on success.
    /// </summary>
    public async Task SyncWithLegacyAsync(CancellationToken ct = default)
    {
        _logger.LogInformation("شروع همگام‌سازی دوطرفه محصولات (کالاها) با سیستم لگسی.");
        try
        {
            var connectionString = _legacyFactory.GetLatestDatabaseConnection();
            using var sqlDb = new SqlConnection(connectionString);
            // The legacy connection is used only for this read; all writes go through the
            // DbContext.
            await sqlDb.OpenAsync(ct);

            // Step 1: Fetch all legacy products
            var legacyProducts = await sqlDb.LoggedQueryAsync<LegacyProductDto>(_logger,
                "SELECT CodeKala, Name FROM [dbo].[Kala]");

            // Step 2: Fetch all QUANOBEX products (including deleted ones for safety)
            var quanobexProducts = await _dbContext.Products.IgnoreQueryFilters().ToListAsync(ct);

            // Step 3: Import/Update Legacy products into QUANOBEX
            foreach (var lp in legacyProducts)
            {
                // Rows whose converted name is blank are skipped, so they never match or create
                // products.
                var normalizedName = lp.Name.ToPersianString();
                if (string.IsNullOrWhiteSpace(normalizedName)) continue;

                // A legacy code match wins over a name match. For example, legacy row (5, "X")
                // first looks for LegacyId 5 and falls back to a product named "X" only when no
                // product has that code.
                var existing = quanobexProducts.FirstOrDefault(p => p.LegacyId == lp.CodeKala) ??
                               quanobexProducts.FirstOrDefault(p => p.Name == normalizedName);

                // A matched product keeps its soft-delete state and its flags. Only its name
                // conversion and a missing LegacyId (zero or negative) are updated.
                if (existing != null)
                {
                    // Normalize the stored name and fill in a missing LegacyId
                    var normalizedQuanobexName = existing.Name.ToPersianString();
                    if (existing.Name != normalizedQuanobexName)
                    {
                        existing.Name = normalizedQuanobexName;
                    }
                    if (existing.LegacyId <= 0)
                    {
                        existing.LegacyId = lp.CodeKala;
                    }
                }
                else
                {
                    // Add new record
                    var newProduct = new Product
                    {
                        LegacyId = lp.CodeKala,
                        Name = normalizedName,
                        IsPosDefault = false,
                        ShowInOpenInventory = true,
                        IsSyncedToLegacy = true
                    };
                    // Adding the new product to the in-memory list lets later legacy rows with the
                    // same code or name match it instead of inserting a second copy.
                    _dbContext.Products.Add(newProduct);
                    quanobexProducts.Add(newProduct);
                }
            }

            // A single save commits all inserts and name or code updates from the loop together.
            await _dbContext.SaveChangesAsync(ct);
            _logger.LogInformation("همگام‌سازی دوطرفه محصولات با موفقیت پایان یافت.");
            await _appNotificationService.SendToAllAsync("LookupDataChanged", "Products");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "خطا در همگام‌سازی محصولات با سیستم لگسی.");
            // Do not throw, so that background sync remains non-blocking
        }
    }

    /// <summary>
    /// Writes one product name to the legacy Kala table. With a positive legacyIdToUpdate it
    /// updates that row and returns the same code, even if no row matched. Otherwise it inserts a
    /// row and returns the identity produced by that insert. Exceptions propagate to the caller.
    /// </summary>
    public async Task<int> SyncSingleProductToLegacyAsync(string name, int? legacyIdToUpdate = null, CancellationToken ct = default)
    {
        var connectionString = _legacyFactory.GetLatestDatabaseConnection();
        var sqlDb = new SqlConnection(connectionString);

        try
        {
            await sqlDb.OpenAsync(ct);
            // The name is converted through ToLegacyString before it is written, and it is passed
            // as a Dapper parameter rather than concatenated into the SQL.
            var sanitizedName = name.ToLegacyString();

            if (legacyIdToUpdate.HasValue && legacyIdToUpdate.Value > 0)
            {
                var updateSql = "UPDATE [dbo].[Kala] SET [Name] = @Name WHERE [CodeKala] = @LegacyId";
                await sqlDb.LoggedExecuteAsync(_logger, updateSql, new { Name = sanitizedName, LegacyId = legacyIdToUpdate.Value });
                return legacyIdToUpdate.Value;
            }
            else
            {
                // SCOPE_IDENTITY returns the identity generated by this INSERT within the same
                // batch, cast to INT to match the return type.
                var insertSql = "INSERT INTO [dbo].[Kala] ([Name]) VALUES (@Name); SELECT CAST(SCOPE_IDENTITY() AS INT);";
                var newId = await sqlDb.LoggedQuerySingleAsync<int>(_logger, insertSql, new { Name = sanitizedName });
                return newId;
            }
        }
        finally
        {
            // The finally block disposes the connection on both the success and the failure paths.
            sqlDb?.Dispose();
        }
    }

    /// <summary>
    /// Only marks the tracked entities and does not save. The caller's SaveChangesAsync must follow
    /// for the change to persist.
    /// </summary>
    private async Task UnsetDefaultPosProductAsync(CancellationToken ct)
    {
        var currents = await _dbContext.Products.Where(p => p.IsPosDefault).ToListAsync(ct);
        foreach (var p in currents)
        {
            p.IsPosDefault = false;
        }
    }

    /// <summary>
    /// Same contract as UnsetDefaultPosProductAsync: the changes stay pending until the caller
    /// saves.
    /// </summary>
    private async Task UnsetDefaultSingleSaleProductAsync(CancellationToken ct)
    {
        var currents = await _dbContext.Products.Where(p => p.IsSingleSaleDefault).ToListAsync(ct);
        foreach (var p in currents)
        {
            p.IsSingleSaleDefault = false;
        }
    }

    /// <summary>
    /// Receives the legacy query rows; Dapper maps the CodeKala and Name columns onto these
    /// properties by name.
    /// </summary>
    private class LegacyProductDto
    {
        public int CodeKala { get; set; }
        public string Name { get; set; } = null!;
    }
}
