/*
 * Rebuilds a cargo manifest's local payment and receipt transactions from its current amounts and
 * the configured freight accounting strategy. Under the simple strategy, or when the freight
 * amount is not positive, every existing payment is deleted. Otherwise each charge (driver
 * freight, labor, unloading and per-reception tipping) is matched to an existing transaction by
 * its tracking code, or created with the next daily document code. Any earlier transaction that is
 * not matched again is deleted. Each deleted row queues its positive legacy ids in
 * SyncDeleteQueue. The method only changes the manifest's Payments collection and the DbContext
 * and calls no save itself.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Kernel.Domain;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.DTOs.CargoReceptions;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Core.Utils;
using System.Linq;

namespace Quanobex.Trading.Infrastructure.Services
{
	public partial class CargoReceptionService : ICargoReceptionService
	{
		private async Task SyncLocalPaymentsAsync(CargoManifest manifest, DateTime? driverPayDate, CancellationToken ct)
		{
			var freightStrategy = await _settingService.GetValueAsync<string>("CargoReception.FreightAccountingStrategy", "SimpleShipperFreight", ct);

			if (freightStrategy == "SimpleShipperFreight" || manifest.FreightAmount <= 0)
			{
				// Works over a copy, because the collection is cleared after the loop.
				var allPayments = manifest.Payments.ToList();
				foreach (var trx in allPayments)
				{
					// Each of the three legacy ids gets its own queue row, but only when it is set
					// and positive.
					if (trx.LegacyPardarId > 0) _dbContext.Set<SyncDeleteQueue>().Add(new() { EntityType = "ParDar", LegacyId = trx.LegacyPardarId.Value });
					if (trx.LegacyPardarId2 > 0) _dbContext.Set<SyncDeleteQueue>().Add(new() { EntityType = "ParDar", LegacyId = trx.LegacyPardarId2.Value });
					if (trx.LegacyPardarId3 > 0) _dbContext.Set<SyncDeleteQueue>().Add(new() { EntityType = "ParDar", LegacyId = trx.LegacyPardarId3.Value });
					_dbContext.FinancialTransactions.Remove(trx);
				}
				manifest.Payments.Clear();

				return;
			}

			// ApplyLocalPayment adds every row it creates or updates to keptPayments. Whatever is
			// left in existingPayments at the end is deleted.
			var existingPayments = manifest.Payments.ToList();
			var keptPayments = new List<FinancialTransaction>();

			var financeSettings = await _tradingSettingsService.GetFinanceSettingsAsync(ct);
			var financeCodeDigits = financeSettings.CodeDigits;
			var searchPrefixPay = Quanobex.Shared.Kernel.Services.TrueAppTime.TehranTime.GetDailyCodeSearchPrefix(5);

			// IgnoreQueryFilters makes rows hidden by global filters count toward the highest
			// code, so their numbers are not handed out again.
			var lastPayment = await _dbContext.FinancialTransactions
				.IgnoreQueryFilters()
				.Where(x => x.DocumentCode.StartsWith(searchPrefixPay))
				.Select(x => x.DocumentCode)
				.ToListAsync(ct);

			// The counter is the number after the day prefix of the code.
			var counterPay = lastPayment.Any() ? lastPayment.Max(c => int.Parse(c.Substring(searchPrefixPay.Length))) : 0;

			var searchPrefixRec = Quanobex.Shared.Kernel.Services.TrueAppTime.TehranTime.GetDailyCodeSearchPrefix(4);

			var lastReceipt = await _dbContext.FinancialTransactions
				.IgnoreQueryFilters()
				.Where(x => x.DocumentCode.StartsWith(searchPrefixRec))
				.Select(x => x.DocumentCode)
				.ToListAsync(ct);

			// For example, if today's receipt codes end in 7 and 12, counterRec is 12 and the next
			// new receipt is numbered 13, zero-padded to CodeDigits digits.
			var counterRec = lastReceipt.Any() ? lastReceipt.Max(c => int.Parse(c.Substring(searchPrefixRec.Length))) : 0;
			// The plate comes from the linked vehicle if there is one, otherwise from the
			// temporary plate.
			var plate = (manifest.Vehicle?.PlateNumber ?? manifest.TemporaryVehiclePlate).ToLegacyPlateFormat(10).ToLegacyString();
			var vehicleDetail = $"ماشین ({plate})".ToLegacyString();

			// In these modes the description names the first reception's shipper code and name
			// (cut to 30 characters) instead of the generic vehicle text.
			if (manifest.Mode == ReceptionMode.Aggregated || manifest.Mode == ReceptionMode.UnifiedLegacy)
			{
				var firstReception = manifest.Receptions.FirstOrDefault();
				var shipperCode = firstReception?.Source?.LegacyPersonId ?? 0;
				var shipperName = (firstReception?.Source?.Title ?? firstReception?.TemporaryShipperName ?? "نامشخص").Truncate(30);
				vehicleDetail = $"{shipperCode}{shipperName}({plate})".ToLegacyString();
			}

			// Uses the loaded Driver when available; otherwise it queries by DriverId only if that
			// is positive. A null result skips all driver-side payments below.
			var driverPersonId = manifest.Driver?.PersonId ??
				(manifest.DriverId > 0 ? await _dbContext.Drivers
					.Where(d => d.Id == manifest.DriverId)
					.Select(d => d.PersonId)
					.FirstOrDefaultAsync(ct) : null);

			if (driverPersonId != null)
			{
				ApplyLocalPayment($"Manifest_DriverPay_Cash", TransactionDirection.Payment, manifest.DriverPayCashAmount, driverPersonId, $"كرايه نقدی {vehicleDetail}", manifest.FreightBankAccountId, PaymentMethod.Cash, null);

				// Under DetailedTransferFreight the transfer amount is not paid to the driver. It
				// is recorded further down as an internal transfer between accounts under the same
				// tracking code, so switching strategy updates that row instead of creating a new
				// one.
				if (freightStrategy != "DetailedTransferFreight")
				{
					ApplyLocalPayment($"Manifest_DriverPay_Transfer", TransactionDirection.Payment, manifest.DriverPayTransferAmount, driverPersonId, $"كرايه حواله {vehicleDetail}", manifest.DriverPayTransferBankAccountId, PaymentMethod.Cheque, null);
				}

				ApplyLocalPayment($"Manifest_LaborPay", TransactionDirection.Payment, manifest.LaborCost, driverPersonId, $"کارگری {vehicleDetail}", null, PaymentMethod.Cash, null);
				ApplyLocalPayment($"Manifest_UnloadPay", TransactionDirection.Payment, manifest.UnloadingCost, driverPersonId, $"تخليه {vehicleDetail}", null, PaymentMethod.Cash, null);
			}

			if (freightStrategy == "DetailedTransferFreight")
			{
				ApplyLocalPayment($"Manifest_DriverPay_Transfer", TransactionDirection.InternalTransfer,
					manifest.DriverPayTransferAmount,
					null,
					$"تامین حواله کرایه {vehicleDetail}",
					manifest.DriverPayTransferBankAccountId, PaymentMethod.Cheque, manifest.FreightBankAccountId);
			}

			// Labor and unloading receipts mirror the payments above but carry no person, so they
			// are written even when no driver is found.
			ApplyLocalPayment($"Manifest_LaborRec", TransactionDirection.Receipt, manifest.LaborCost, null, vehicleDetail, null, PaymentMethod.Cash);
			ApplyLocalPayment($"Manifest_UnloadRec", TransactionDirection.Receipt, manifest.UnloadingCost, null, vehicleDetail, null, PaymentMethod.Cash);

			if (manifest.TippingCost > 0)
			{
				var allItems = manifest.Receptions.SelectMany(r => r.Items).ToList();
				decimal totalTipWeight = 0;
				var itemNetWeights = new Dictionary<int, decimal>();

				foreach (var item in allItems)
				{
					// Packaging weight is subtracted only when a packaging type is set, and the
					// result is floored at zero. For example, weight 1000, quantity 20 and
					// packaging 1.5 give 970.
					decimal netItemWeight = item.PackagingWeight > 0 && item.PackagingTypeId != null
						? Math.Max(item.Weight - (item.Quantity * item.PackagingWeight.Value), 0)
						: item.Weight;
					itemNetWeights[item.Id] = netItemWeight;
					totalTipWeight += netItemWeight;
				}

				decimal tipDistributed = 0;
				var receptions = manifest.Receptions.ToList();

				for (int i = 0; i < receptions.Count; i++)
				{
					var reception = receptions[i];
					var receptionWeight = reception.Items.Sum(item => itemNetWeights[item.Id]);

					decimal pieceTip = 0;
					// The last reception takes the remainder, so the pieces always add up to
					// TippingCost. For example, 1000 split over three equal weights gives 333, 333
					// and 334.
					if (i == receptions.Count - 1)
					{
						pieceTip = manifest.TippingCost - tipDistributed;
					}
					else
					{
						// The share is by net weight. If the total weight is zero it falls back to
						// the share of item quantities, and if that total is also zero it is 0.
						decimal ratio = totalTipWeight > 0 ? receptionWeight / totalTipWeight : receptions.Sum(r => r.Items.Sum(x => x.Quantity)) > 0 ? reception.Items.Sum(x => x.Quantity) / receptions.Sum(r => r.Items.Sum(x => x.Quantity)) : 0;
						
						pieceTip = Math.Round(manifest.TippingCost * ratio, 0);
						tipDistributed += pieceTip;
					}

					// A zero or negative piece creates nothing, so any earlier row with this index
					// is deleted at the end.
					if (pieceTip > 0)
					{
						var detail = vehicleDetail;
						// Each reception's own shipper is named when it has one.
						if (reception.Source != null || reception.TemporaryShipperName != null)
						{
							var shipperCode = reception.Source?.LegacyPersonId ?? 0;
							var shipperName = (reception.Source?.Title ?? reception.TemporaryShipperName ?? "نامشخص").Truncate(30);
							detail = $"{shipperCode}{shipperName}({plate})".ToLegacyString();
						}

						if (driverPersonId != null)
						{
							ApplyLocalPayment($"Manifest_TipPay_{i}", TransactionDirection.Payment,
								pieceTip, driverPersonId, $"بارچين {detail}", null, PaymentMethod.Cash);
						}

						// Tracking codes carry the reception's position, so a row stays matched
						// only while receptions keep their order.
						ApplyLocalPayment($"Manifest_TipRec_{i}", TransactionDirection.Receipt, pieceTip, reception.Source?.Shipper?.PersonId, $"دشت بار ({plate})".ToLegacyString());
					}
				}
			}

			// Creates or updates the manifest payment with this tracking code and marks it kept; a
			// zero amount leaves it unmarked, so it is removed below.
			void ApplyLocalPayment(string trackingCode, TransactionDirection direction, decimal amount, int? personId, string description, int? bankAccountId = null, PaymentMethod method = PaymentMethod.Cash, int? destinationBankAccountId = null)
			{
				// A negative amount is treated like zero.
				if (amount <= 0) return;

				var payment = existingPayments.FirstOrDefault(p => p.TrackingCode == trackingCode);
				if (payment == null)
				{
					// The local counters are incremented for each new row, so several rows created
					// in one call get distinct codes.
					payment = new FinancialTransaction
					{
						LocationId = manifest.LocationId,
						DocumentCode = direction == TransactionDirection.Receipt
							? searchPrefixRec + (++counterRec).ToString($"D{financeCodeDigits}")
							: searchPrefixPay + (++counterPay).ToString($"D{financeCodeDigits}"),
						TrackingCode = trackingCode,
						Status = PaymentStatus.Success
					};
					manifest.Payments.Add(payment);
				}

				// The existing date is kept when no driver pay date is given.
				payment.TransactionDate = driverPayDate ?? payment.TransactionDate;
				payment.Direction = direction;
				payment.Method = method;
				payment.Amount = amount;
				payment.PersonId = personId;
				payment.Description = description;
				payment.SystemBankAccountId = bankAccountId;
				payment.DestinationBankAccountId = destinationBankAccountId;
				// Every applied row is flagged for resync, even if none of its values changed.
				payment.IsSyncedToLegacy = false;
				keptPayments.Add(payment);
			}

			// The rows left over are charges that were not applied on this run, for example
			// because their amount dropped to zero.
			var removedPayments = existingPayments.Except(keptPayments);
			foreach (var removedPayment in removedPayments)
			{
				if (removedPayment.LegacyPardarId > 0) _dbContext.Set<SyncDeleteQueue>().Add(new() { EntityType = "ParDar", LegacyId = removedPayment.LegacyPardarId.Value });
				if (removedPayment.LegacyPardarId2 > 0) _dbContext.Set<SyncDeleteQueue>().Add(new() { EntityType = "ParDar", LegacyId = removedPayment.LegacyPardarId2.Value });
				if (removedPayment.LegacyPardarId3 > 0) _dbContext.Set<SyncDeleteQueue>().Add(new() { EntityType = "ParDar", LegacyId = removedPayment.LegacyPardarId3.Value });
				manifest.Payments.Remove(removedPayment);
				_dbContext.FinancialTransactions.Remove(removedPayment);
			}
		}
	}
}
