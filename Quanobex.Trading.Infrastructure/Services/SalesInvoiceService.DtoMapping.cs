/*
 * Turns sales invoice items, payment transactions and cargo items into DTOs, using only the entity
 * passed in and whatever navigation properties are already loaded on it. The item and cargo
 * mappers reach shipper, manifest, driver and settlement details through the cargo reception
 * chain. Any link in that chain that is not loaded yields null or a fallback value rather than a
 * query.
 */
using Quanobex.Trading.Application.DTOs.Sales;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class SalesInvoiceService : ISalesInvoiceService
{
    /// <summary>
    /// Builds the editable DTO for an existing invoice line. Cargo-side fields such as remaining
    /// stock and price limits come from the linked cargo item and stay null when it is absent.
    /// </summary>
    private CreateUpdateSalesInvoiceItemDto MapItemToDto(SalesInvoiceItem i)
    {
        // The product name uses the cargo item's name, then the product's name, then a fixed
        // placeholder. The shipper name uses the source title, then the temporary shipper name.
        // The `== true` checks treat a missing cargo item or manifest as unsettled. The line
        // counts as settled if either the cargo item or its manifest carries the legacy flag.
        var dto = new CreateUpdateSalesInvoiceItemDto
        {
            Id = i.Id,
            CargoItemId = i.CargoItemId,
            ProductId = i.ProductId,
            ProductName = i.CargoItem?.ProductName ?? i.Product?.Name ?? "نامشخص",
            ShipperName = i.CargoItem?.CargoReception?.Source?.Title ?? i.CargoItem?.CargoReception?.TemporaryShipperName ?? "نامشخص",
            ShipperLegacyId = i.CargoItem?.CargoReception?.Source?.LegacyPersonId,
            Title = i.CargoItem?.Title,
            CargoDate = i.CargoItem?.CargoReception?.Manifest?.CargoDate,
            ReceptionDate = i.CargoItem?.CargoReception?.Manifest?.CreatedAt,
            RemainQuantity = i.CargoItem?.RemainQuantity,
            RemainWeight = i.CargoItem?.RemainWeight,
            PackagingWeight = i.CargoItem?.PackagingWeight,
            MinPrice = i.CargoItem?.MinPrice,
            MaxPrice = i.CargoItem?.MaxPrice,
            CategoryPricesJson = i.CargoItem?.CategoryPricesJson,
            DefaultPrice = i.CargoItem?.DefaultPrice,
            Quantity = i.Quantity,
            Weight = i.Weight,
            IsNetWeight = i.IsNetWeight,
            NetWeight = i.NetWeight,
            GrossWeight = i.GrossWeight,
            Price = i.Price,
            LineTotal = i.LineTotal,
            Comment = i.Comment,
            TrackingLog = i.TrackingLog,
            PriceTrackingLog = i.PriceTrackingLog,
            IsSettled = i.CargoItem?.IsSettledInLegacy == true || i.CargoItem?.CargoReception?.Manifest?.IsSettledInLegacy == true,
            ScaleId = i.ScaleId,
            ScaleNumber = i.ScaleNumber,
            OriginalInvoiceId = i.OriginalInvoiceId,
            OriginalInvoiceCode = i.OriginalInvoice?.InvoiceCode,
            WeighingTime = i.WeighingTime
        };

        return dto;
    }

    private SalesInvoicePaymentDto MapPaymentToDto(FinancialTransaction p)
    {
        // Copies every field one-to-one, renaming Method to Type and SystemBankAccountId to
        // BankAccountId. POS and cheque fields are copied whatever the method, so fields that do
        // not apply stay null.
        return new SalesInvoicePaymentDto
        {
            Id = p.Id,
            Amount = p.Amount,
            Type = p.Method,
            BankAccountId = p.SystemBankAccountId,
            Status = p.Status,
            TrackingCode = p.TrackingCode,
            TerminalId = p.TerminalId,
            PosCardNumber = p.PosCardNumber,
            PosResponseCode = p.PosResponseCode,
            PosResponseDescription = p.PosResponseDescription,
            PosSerialId = p.PosSerialId,
            PosTransactionDate = p.PosTransactionDate,
            TransactionDate = p.TransactionDate,
            ChequeNumber = p.ChequeNumber,
            ChequeBankName = p.ChequeBankName,
            ChequeDueDate = p.ChequeDueDate,
            SettlementDate = p.SettlementDate,
            ChequeStatus = p.ChequeStatus,
            ChequeIssuerName = p.ChequeIssuerName
        };
    }

    /// <summary>
    /// Expects CargoReception to be non-null, because it is dereferenced without a null check;
    /// Manifest, Source, Product and Driver may be missing.
    /// </summary>
    private AvailableCargoItemDto MapCargoItemToAvailableDto(CargoItem c)
    {
        // A value counts as system-set when its fixed flag is on or the stored value differs from
        // the display value. Weight is marked estimated only while quantity remains, and quantity
        // only while weight remains. AveragePackageWeight divides weight by quantity and rounds to
        // two places, so weight 500 with quantity 4 gives 125; zero quantity gives 0 instead of
        // dividing. Because of operator order, ShipperName takes the source title whenever a
        // source exists, even if that title is null. Missing legacy ids become 0 and a missing
        // manifest code becomes an empty string.
        return new AvailableCargoItemDto
        {
            CargoItemId = c.Id,
            ProductId = c.ProductId,
            LocationId = c.LocationId,
            ManifestId = c.CargoReception.ManifestId,
            ManifestCode = c.CargoReception.Manifest?.ManifestCode ?? "",
            ProductLegacyId = c.Product?.LegacyId ?? 0,
            ProductName = c.ProductName,
            ShipperLegacyId = c.CargoReception.Source?.LegacyPersonId ?? 0,
            ShipperId = c.CargoReception.SourceId,
            ShipperName = c.CargoReception.Source != null ? c.CargoReception.Source.Title : c.CargoReception.TemporaryShipperName ?? "نامشخص",
            Title = c.Title,
            ReceptionDate = c.CreatedAt,
            CargoDate = c.CargoReception.Manifest?.CargoDate,
            Quantity = c.DisplayQuantity,
            Weight = c.DisplayWeight,
            UnitPrice = c.UnitPrice,
            RemainQuantity = c.DisplayRemainQuantity,
            RemainWeight = c.DisplayRemainWeight,
            IsSystemWeight = c.IsSystemFixedWeight || c.Weight != c.DisplayWeight,
            IsEstimatedWeight = (c.IsSystemFixedWeight || c.Weight != c.DisplayWeight) && c.RemainQuantity > 0,
            IsSystemQuantity = c.IsSystemFixedQuantity || c.Quantity != c.DisplayQuantity,
            IsEstimatedQuantity = (c.IsSystemFixedQuantity || c.Quantity != c.DisplayQuantity) && c.RemainWeight > 0,
            CategoryPricesJson = c.CategoryPricesJson,
            MinPrice = c.MinPrice,
            MaxPrice = c.MaxPrice,
            DefaultPrice = c.DefaultPrice,
            AveragePackageWeight = c.Quantity > 0 ? Math.Round(c.Weight / c.Quantity, 2) : 0,
            PackagingWeight = c.PackagingWeight ?? 0,
            AllowNegativeInventory = c.Product?.AllowNegativeInventory,
            SourceDriverName = c.CargoReception.Manifest?.Driver?.Person != null ? c.CargoReception.Manifest.Driver.Person.FullName : c.CargoReception.Manifest?.TemporaryDriverName,
            ReceptionDescription = c.CargoReception.Manifest?.Description,
            IsSettled = c.IsSettledInLegacy || (c.CargoReception.Manifest != null && c.CargoReception.Manifest.IsSettledInLegacy),
            ControlMethod = (int)c.ControlMethod
        };
    }
}
