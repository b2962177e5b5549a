/*
 * Validates and normalises a cargo reception request, then turns it into a CargoManifest with its
 * receptions and items. ValidateInput runs first. It rewrites the DTO's text fields through
 * ToPersianString and throws on empty, incomplete, duplicated or unbalanced input.
 * MapInputToManifest copies the header amounts, rounded to whole numbers. GenerateReceptionsAsync
 * then builds the receptions in one of two ways. Aggregated and UnifiedLegacy modes give a single
 * reception, and any other mode gives one reception per shipper group. Shippers are resolved
 * through ResolveShipperSourceAsync and items are mapped through MapToCargoItem, and all of this
 * shares the service's _dbContext.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Trading.Application.DTOs.CargoReceptions;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class CargoReceptionService : ICargoReceptionService
{
    /// <summary>
    /// Strips any packaging suffix already in the title, then appends the one for pkgTypeId. For
    /// example, with pkgTypes {1:"Box", 2:"Sack"}, the title "Red - بسته: Box" and id 2, the result
    /// is "Red - بسته: Sack". A blank title with no matching id comes back as null.
    /// </summary>
    private string ApplyPackagingToTitle(string? title, int? pkgTypeId, Dictionary<int, string> pkgTypes)
    {
        var baseTitle = title;
        if (!string.IsNullOrWhiteSpace(baseTitle))
        {
            // Every known packaging name is removed, not just the selected one, so re-saving a
            // title never stacks two suffixes.
            foreach (var name in pkgTypes.Values)
                baseTitle = baseTitle.Replace($" - بسته: {name}", "").Replace($"بسته: {name}", "").Trim();

            // A title that held only a packaging suffix collapses to null, so the new label stands
            // alone without a leading " - ".
            if (string.IsNullOrWhiteSpace(baseTitle)) baseTitle = null;
        }

        if (pkgTypeId.HasValue && pkgTypes.TryGetValue(pkgTypeId.Value, out var pkgName))
        {
            var pkgInfo = $"بسته: {pkgName}";
            baseTitle = string.IsNullOrWhiteSpace(baseTitle) ? pkgInfo : $"{baseTitle} - {pkgInfo}";
        }

        return baseTitle!;
    }

    /// <summary>
    /// Normalisation runs before the checks, so the duplicate and blank tests below compare
    /// already-rewritten text. Each failed rule throws a plain Exception and stops the whole
    /// reception.
    /// </summary>
    private void ValidateInput(CreateCargoReceptionDto input)
    {
        input.TemporaryDriverName = input.TemporaryDriverName?.ToPersianString();
        input.TemporaryMasterShipperName = input.TemporaryMasterShipperName?.ToPersianString();
        input.Description = input.Description?.ToPersianString();
        input.FreightDescription = input.FreightDescription?.ToPersianString();

        if (input.Items != null)
            foreach (var i in input.Items)
            {
                i.ProductName = i.ProductName?.ToPersianString() ?? string.Empty;
                i.Title = i.Title?.ToPersianString();
                i.TemporaryShipperName = i.TemporaryShipperName?.ToPersianString();
            }

        // This is checked after the normalisation loop, which is why that loop guards against null
        // Items itself.
        if (input.Items == null || !input.Items.Any())
            throw new Exception("لیست اقلام بار نمی‌تواند خالی باشد.");

        // An item passes if it has either a positive ProductId or a non-blank ProductName. Null
        // and zero ids both count as missing.
        if (input.Items.Any(i => (i.ProductId ?? 0) <= 0 && string.IsNullOrWhiteSpace(i.ProductName)))
            throw new Exception("مشخص بودن 'محصول' در تمام اقلام الزامی است.");

        if (input.Mode == ReceptionMode.Aggregated)
        {
            // The product key is the id as text when positive, otherwise the name. Titles are
            // trimmed, and a null title counts as "". So product 5 with titles " A" and "A" is a
            // duplicate.
            var duplicateInWaybill = input.Items
                .GroupBy(i => new
                {
                    ProdId = i.ProductId > 0 ? i.ProductId.ToString() : i.ProductName,
                    Title = i.Title?.Trim() ?? ""
                })
                .Where(g => g.Count() > 1)
                .ToList();

            if (duplicateInWaybill.Any())
                throw new Exception("ثبت کالا و عنوان تکراری در یک لیست مجاز نیست.");
        }
        else
        {
            // The same key as aggregated mode plus the shipper. This lets one product and title
            // repeat across different shippers but not within one.
            var duplicateInSeparated = input.Items
                .GroupBy(i => new
                {
                    SrcId = i.SourceId > 0 ? i.SourceId.ToString() : i.TemporaryShipperName,
                    PrdId = i.ProductId > 0 ? i.ProductId.ToString() : i.ProductName,
                    Title = i.Title?.Trim() ?? ""
                })
                .Where(g => g.Count() > 1)
                .ToList();

            if (duplicateInSeparated.Any())
                throw new Exception(
                    "ثبت همزمان یک کالا با عنوان تکراری برای یک صاحب بار در سطرهای مجزا مجاز نیست.");
        }

        // UnifiedLegacy shares the master-shipper rule with Aggregated. Every other mode falls to
        // the per-item shipper rule below.
        if (input.Mode == ReceptionMode.Aggregated || input.Mode == ReceptionMode.UnifiedLegacy)
        {
            if (input.MasterSourceId == null && string.IsNullOrWhiteSpace(input.TemporaryMasterShipperName))
                throw new Exception("انتخاب صاحب بار یا ثبت نام موقت برای پذیرش بار الزامی است.");

            if (input.Mode == ReceptionMode.UnifiedLegacy)
            {
                if (input.MasterProductId == null || input.MasterProductId <= 0)
                    throw new Exception("در حالت بارنامه واحد، انتخاب محصول اصلی الزامی است.");
            }
        }
        else
        {
            // A SourceId of 0 passes this check even with no temporary name. The duplicate key
            // above only treats positive ids as set.
            if (input.Items.Any(i => i.SourceId == null && string.IsNullOrWhiteSpace(i.TemporaryShipperName)))
                throw new Exception(
                    "در حالت تفکیکی، مشخص بودن صاحب بار برای تمامی اقلام الزامی است.");
        }

        // Missing cost parts count as 0. The freight total is enforced only when at least one part
        // is positive. For example, 700 + 300 + 0 + 0 against a FreightAmount of 1000 passes,
        // while a null FreightAmount against parts summing to 500 fails as 0 ≠ 500.
        var totalPayments = (input.DriverPayAmount ?? 0) + (input.LaborCost ?? 0) + (input.UnloadingCost ?? 0) +
                            (input.TippingCost ?? 0);
        if (totalPayments > 0)
        {
            var totalFreight = input.FreightAmount ?? 0;
            if (totalFreight != totalPayments)
                throw new Exception(
                    $"مبلغ کل کرایه ({totalFreight:N0}) با جمع ریز هزینه‌های پرداختی راننده، کارگری، تخلیه و دشت بار ({totalPayments:N0}) برابر نیست.");
        }
    }

    /// <summary>
    /// Amounts are rounded here, after ValidateInput compared them unrounded. Null URL lists become
    /// empty lists, so the manifest never holds null collections.
    /// </summary>
    private void MapInputToManifest(CreateCargoReceptionDto input, CargoManifest manifest)
    {
        manifest.Mode = input.Mode;
        manifest.MasterProductId = input.MasterProductId;
        manifest.CargoDate = input.CargoDate;
        manifest.FreightAmount = Math.Round(input.FreightAmount ?? 0, 0);
        manifest.DriverPayAmount = Math.Round(input.DriverPayAmount ?? 0, 0);
        manifest.DriverPayCashAmount = Math.Round(input.DriverPayCashAmount ?? 0, 0);
        manifest.DriverPayTransferAmount = Math.Round(input.DriverPayTransferAmount ?? 0, 0);
        manifest.DriverPayTransferBankAccountId = input.DriverPayTransferBankAccountId;
        manifest.LaborCost = Math.Round(input.LaborCost ?? 0, 0);
        manifest.UnloadingCost = Math.Round(input.UnloadingCost ?? 0, 0);
        manifest.TippingCost = Math.Round(input.TippingCost ?? 0, 0);
        manifest.FreightBankAccountId = input.FreightBankAccountId;
        manifest.FreightDescription = input.FreightDescription;
        manifest.Description = input.Description;
        manifest.WaybillUrls = input.WaybillUrls ?? new List<string>();
        manifest.FreightUrls = input.FreightUrls ?? new List<string>();
    }

    // متد تولید و ثبت بارنامه‌های تفکیک شده
    private async Task GenerateReceptionsAsync(
        CargoManifest manifest,
        CreateCargoReceptionDto input,
        Dictionary<int, string> pkgTypes,
        int wDecimals,
        int locationId,
        Dictionary<int, InventoryControlMethod> productDict,
        CancellationToken cancellationToken)
    {
        if (input.Mode == ReceptionMode.Aggregated || input.Mode == ReceptionMode.UnifiedLegacy)
        {
            // The contract type defaults to Consignment when the master value is null. Every item
            // goes into this one reception.
            var reception = new CargoReception { ContractType = input.MasterContractType ?? ContractType.Consignment };
            var masterSource = await ResolveShipperSourceAsync(
                input.MasterSourceId, input.TemporaryMasterShipperName, input.AutoRegisterMasterShipper,
                input.MasterShipperPersonId, cancellationToken);

            // When no source is resolved, the reception keeps only the typed name as a temporary
            // shipper.
            if (masterSource != null)
                reception.Source = masterSource;
            else
                reception.TemporaryShipperName = input.TemporaryMasterShipperName;

            foreach (var itemDto in input.Items)
                reception.Items.Add(MapToCargoItem(itemDto, pkgTypes, wDecimals, locationId, productDict));

            manifest.Receptions.Add(reception);
        }
        else
        {
            // Items sharing all five key values form one reception. The same shipper with a
            // different ContractType or AutoRegisterShipper flag therefore gets a separate
            // reception.
            var groups = input.Items.GroupBy(i => new
            {
                i.SourceId,
                i.TemporaryShipperName,
                i.AutoRegisterShipper,
                i.ShipperPersonId,
                i.ContractType
            });

            foreach (var group in groups)
            {
                var reception = new CargoReception { ContractType = group.Key.ContractType ?? ContractType.Consignment };
                // Groups resolve one after another, each awaiting queries on the shared DbContext
                // before the next starts.
                var source = await ResolveShipperSourceAsync(
                    group.Key.SourceId, group.Key.TemporaryShipperName, group.Key.AutoRegisterShipper,
                    group.Key.ShipperPersonId, cancellationToken);

                if (source != null)
                    reception.Source = source;
                else
                    reception.TemporaryShipperName = group.Key.TemporaryShipperName;

                foreach (var itemDto in group)
                    reception.Items.Add(MapToCargoItem(itemDto, pkgTypes, wDecimals, locationId, productDict));

                manifest.Receptions.Add(reception);
            }
        }
    }

    /// <summary>
    /// There are three outcomes. A positive sourceId loads an existing source or throws if it is
    /// missing. Auto-registration builds a new ShipperSource. Anything else returns null, and the
    /// caller then falls back to a temporary name.
    /// </summary>
    private async Task<ShipperSource?> ResolveShipperSourceAsync(int? sourceId, string? tempName, bool autoRegister, int? personId, CancellationToken ct)
    {
        if (sourceId > 0)
        {
            var src = await _dbContext.ShipperSources.Include(s => s.Shipper).FirstOrDefaultAsync(s => s.Id == sourceId, ct);
            if (src == null) throw new Exception("منبع یافت نشد.");
            return src;
        }

        // Auto-registration needs either a non-blank name or a positive personId. The id lookup
        // takes precedence over the name.
        if (autoRegister && (!string.IsNullOrWhiteSpace(tempName) || (personId.HasValue && personId > 0)))
        {
            Person? existingPerson = null;

            if (personId.HasValue && personId > 0)
            {
                // IgnoreQueryFilters lets soft-deleted persons be found so they can be revived
                // below instead of duplicated.
                existingPerson = await _dbContext.Persons
                    .IgnoreQueryFilters()
                    .Include(p => p.ShipperRole).ThenInclude(s => s!.Sources)
                    .FirstOrDefaultAsync(p => p.Id == personId, ct);
            }
            else
            {
                var searchName = tempName ?? string.Empty;
                // The name must match FullName exactly. A personId that finds nobody skips this
                // and creates a new person from tempName.
                existingPerson = await _dbContext.Persons
                    .IgnoreQueryFilters()
                    .Include(p => p.ShipperRole).ThenInclude(s => s!.Sources)
                    .FirstOrDefaultAsync(p => p.FullName == searchName, ct);
            }

            Shipper shipper;
            int legacyId;

            if (existingPerson != null)
            {
                if (existingPerson.IsDeleted) existingPerson.IsDeleted = false;

                // Three fallbacks are tried in order: the loaded ShipperRole, a filter-ignoring
                // query by PersonId, then a new Shipper. Only the new one, with Id 0, is added to
                // the context.
                shipper = existingPerson.ShipperRole ?? await _dbContext.Shippers.IgnoreQueryFilters().Include(s => s.Sources).FirstOrDefaultAsync(s => s.PersonId == existingPerson.Id, ct) ?? new Shipper { PersonId = existingPerson.Id };
                if (shipper.IsDeleted) shipper.IsDeleted = false;
                if (shipper.Id == 0) _dbContext.Shippers.Add(shipper);

                // The person is marked unsynced so a later legacy sync picks up the revived or
                // changed record.
                existingPerson.IsSyncedToLegacy = false;

                // The person's LegacyId is reused only for a shipper's first source. Any later
                // source starts with legacyId 0.
                bool reusePersonLegacyId = !shipper.Sources.Any() && existingPerson.LegacyId > 0;
                legacyId = reusePersonLegacyId ? existingPerson.LegacyId : 0;
            }
            else
            {
                var personName = tempName ?? string.Empty;
                var newPerson = new Person { FullName = personName, IsSyncedToLegacy = false };
                shipper = new Shipper { Person = newPerson };
                _dbContext.Persons.Add(newPerson);
                legacyId = 0;
                newPerson.LegacyId = legacyId;
            }

            // The source is not added to the context here. It is linked through the returned
            // object, with Title taken from tempName.
            return new ShipperSource { Title = tempName ?? string.Empty, Shipper = shipper, LegacyPersonId = legacyId, IsSyncedToLegacy = false };
        }

        return null;
    }

    /// <summary>
    /// Remaining quantity and weight start equal to the received amounts. Weights use wDecimals
    /// places and the unit price is rounded to a whole number, while LineTotal is copied as given.
    /// </summary>
    private CargoItem MapToCargoItem(CreateCargoItemDto dto, Dictionary<int, string> pkgTypes, int wDecimals, int locationId, Dictionary<int, InventoryControlMethod> productDict)
    {
        // ProductId is dereferenced with !.Value, so an item that passed validation by name alone
        // has no id to read here.
        return new CargoItem
        {
            ProductId = dto.ProductId!.Value,
            ProductName = dto.ProductName,
            Title = ApplyPackagingToTitle(dto.Title, dto.PackagingTypeId, pkgTypes),
            Quantity = dto.Quantity ?? 0,
            RemainQuantity = dto.Quantity ?? 0,
            Weight = Math.Round(dto.Weight ?? 0, wDecimals),
            RemainWeight = Math.Round(dto.Weight ?? 0, wDecimals),
            UnitPrice = Math.Round(dto.UnitPrice ?? 0, 0),
            LineTotal = dto.LineTotal,
            PackagingTypeId = dto.PackagingTypeId,
            PackagingWeight = dto.PackagingWeight.HasValue ? Math.Round(dto.PackagingWeight.Value, wDecimals) : null,
            LocationId = locationId,
            ControlMethod = (dto.ProductId.HasValue && productDict.ContainsKey(dto.ProductId.Value)) ? productDict[dto.ProductId.Value] : InventoryControlMethod.Quantity,
            TrackingLog = dto.TrackingLog
        };
    }
}
