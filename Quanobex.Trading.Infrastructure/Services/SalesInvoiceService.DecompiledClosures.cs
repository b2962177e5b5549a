/*
 * Nested helper classes for SalesInvoiceService, each holding a few fields that its predicate or
 * mapper reads while an invoice is saved or listed. xr.gvl keeps one payment on the invoice in
 * step with an amount, keyed by tracking code: it deletes, updates or creates a
 * FinancialTransaction, and numbers new ones from running receipt and payment counters. xs, xu,
 * xv, xw and xx match incoming DTOs against stored payments, invoice items and cargo assignments.
 * xz and yb read the number after a code prefix, and ye.gvy turns an invoice into a list row.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.SqlServer.Query.Internal;
using MySqlConnector;
using Quanobex.Shared.Application.Interfaces.Services;
using Quanobex.Shared.Kernel.Domain;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.DTOs.Sales;
using Quanobex.Trading.Application.DTOs.Warehouse;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Application.Interfaces.Repositories;
using Quanobex.Trading.Application.Interfaces.Services;
using Quanobex.Trading.Application.Mappings;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Core.Extensions;
using Quanobex.Trading.Infrastructure.Database;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class SalesInvoiceService : ISalesInvoiceService
    {
        private sealed partial class xr
        {
            /// <summary>
            /// Looks up the payment by tracking code in systemPayments, where the first match wins.
            /// An amount of zero or less deletes that payment, and a positive amount either updates
            /// it in place or adds a new one to invoice.Payments. The receipt and payment counters
            /// move only when a payment is created.
            /// </summary>
            internal void gvl(string trackingCode, TransactionDirection dir, PaymentMethod method, decimal amount, int? personId, string desc)
            {
                var existing = systemPayments.FirstOrDefault(p => p.TrackingCode == trackingCode);

                // A non-positive amount means the payment should not exist. When no payment was
                // found, nothing changes and the method returns.
                if (amount <= 0m)
                {
                    if (existing != null)
                    {
                        // Each of the three legacy ids that is set queues its own SyncDeleteQueue
                        // row of type ParDar. A payment with two ids set queues two rows, and
                        // unset ids queue nothing.
                        if (existing.LegacyPardarId.HasValue)
                        {
                            gvi.gvh._dbContext.Set<SyncDeleteQueue>().Add(new SyncDeleteQueue
                            {
                                EntityType = "ParDar",
                                LegacyId = existing.LegacyPardarId.Value
                            });
                        }

                        if (existing.LegacyPardarId2.HasValue)
                        {
                            gvi.gvh._dbContext.Set<SyncDeleteQueue>().Add(new SyncDeleteQueue
                            {
                                EntityType = "ParDar",
                                LegacyId = existing.LegacyPardarId2.Value
                            });
                        }

                        if (existing.LegacyPardarId3.HasValue)
                        {
                            gvi.gvh._dbContext.Set<SyncDeleteQueue>().Add(new SyncDeleteQueue
                            {
                                EntityType = "ParDar",
                                LegacyId = existing.LegacyPardarId3.Value
                            });
                        }

                        // The payment is removed from both the DbContext set and the invoice's
                        // collection, so the tracked entity and the in-memory invoice agree.
                        gvi.gvh._dbContext.FinancialTransactions.Remove(existing);
                        invoice.Payments.Remove(existing);
                    }

                    return;
                }

                // The date comes from FinalizedAt when that is set. Otherwise it is CreatedAt when
                // the input status is Pending or Rejected, and TrueAppTime.TehranTime in every
                // other case. For example, an unfinalized invoice saved as Pending keeps its
                // creation date.
                var paymentDate = invoice.FinalizedAt
                                  ?? (gvi.input.Status is SalesInvoiceStatus.Pending or SalesInvoiceStatus.Rejected
                                      ? invoice.CreatedAt
                                      : TrueAppTime.TehranTime);

                // An update keeps the existing DocumentCode and TrackingCode. It overwrites only
                // the fields below, including the date, which is worked out again on every call.
                if (existing != null)
                {
                    existing.Amount = amount;
                    existing.PersonId = personId;
                    existing.Description = desc;
                    existing.Direction = dir;
                    existing.Method = method;
                    existing.TransactionDate = paymentDate;
                }
                else
                {
                    // Income takes the receipt prefix and counter, and every other direction takes
                    // the payment ones. The post-increment uses the current value and then moves
                    // the counter on: with a counter of 7 and financeCodeDigits of 4, the suffix
                    // is "0007" and the counter becomes 8.
                    string currentCode = dir == TransactionDirection.Income
                        ? prefixStrRec + (paymentCounterRec++).ToString($"D{financeCodeDigits}")
                        : prefixStrPay + (paymentCounterPay++).ToString($"D{financeCodeDigits}");
                    // The new payment is created as Approved and carries trackingCode, the key the
                    // lookup at the top of this method matches on.
                    invoice.Payments.Add(new FinancialTransaction
                    {
                        LocationId = invoice.LocationId,
                        DocumentCode = currentCode,
                        Direction = dir,
                        Method = method,
                        Amount = amount,
                        PersonId = personId,
                        Status = PaymentStatus.Approved,
                        TransactionDate = paymentDate,
                        Description = desc,
                        TrackingCode = trackingCode
                    });
                }
            }
        }
        private sealed class xs
        {
            public SalesInvoicePaymentDto p;

            public xs()
            {
            }

            /// <summary>
            /// Returns true only when p.Id has a value, equals x.Id and is greater than zero. A DTO
            /// whose Id is null or 0 matches no transaction, not even one whose own Id is 0.
            /// </summary>
            internal bool gvm(FinancialTransaction x)
            {
                int id = x.Id;
                int? num = p.Id;
                if (id == num.GetValueOrDefault() && num.HasValue)
                {
                    num = p.Id;
                    int num2 = 0;
                    return num.GetValueOrDefault() > num2 && num.HasValue;
                }

                return false;
            }
        }
        private sealed class xu
        {
            public SalesInvoiceItem oldItem;

            public xu()
            {
            }

            /// <summary>
            /// Returns true only when the DTO and oldItem have the same cargo item id, and the DTO
            /// supplies Quantity, Weight and Price that all equal the old item's. Two null
            /// CargoItemIds count as equal, but a null quantity, weight or price on the DTO gives
            /// false. For example, a DTO of cargo 5, quantity 2 and null weight against an old item
            /// of cargo 5, quantity 2 and weight 10 gives false.
            /// </summary>
            internal bool gvo(CreateUpdateSalesInvoiceItemDto i)
            {
                int? cargoItemId = i.CargoItemId;
                int? cargoItemId2 = oldItem.CargoItemId;
                if (cargoItemId.GetValueOrDefault() == cargoItemId2.GetValueOrDefault() && cargoItemId.HasValue == cargoItemId2.HasValue)
                {
                    decimal? quantity = i.Quantity;
                    decimal quantity2 = oldItem.Quantity;
                    if (quantity.GetValueOrDefault() == quantity2 && quantity.HasValue)
                    {
                        quantity = i.Weight;
                        quantity2 = oldItem.Weight;
                        if (quantity.GetValueOrDefault() == quantity2 && quantity.HasValue)
                        {
                            quantity = i.Price;
                            quantity2 = oldItem.Price;
                            return quantity.GetValueOrDefault() == quantity2 && quantity.HasValue;
                        }
                    }
                }

                return false;
            }
        }
        private sealed class xv
        {
            public CreateUpdateSalesInvoiceItemDto itemDto;

            /// <summary>
            /// Gives gvs access to the xr instance, whose availableExistingItems it searches.
            /// </summary>
            public xr gvp;

            public xv()
            {
            }

            /// <summary>
            /// Null matches null here, while a value never matches null.
            /// </summary>
            internal bool gvq(SalesInvoiceItem i)
            {
                int? cargoItemId = i.CargoItemId;
                int? cargoItemId2 = itemDto.CargoItemId;
                return cargoItemId.GetValueOrDefault() == cargoItemId2.GetValueOrDefault() && cargoItemId.HasValue == cargoItemId2.HasValue;
            }
        }
        private sealed class xw
        {
            public decimal safeQuantity;

            public decimal safeWeight;

            public xv gvr;

            public xw()
            {
            }

            /// <summary>
            /// Chooses an existing item to reuse for gvr.itemDto. The candidates are the entries of
            /// availableExistingItems with the same cargo item id. It prefers a match on quantity,
            /// weight and price, then a match on quantity and weight, and otherwise takes the first
            /// candidate. It returns null only when no candidate shares the cargo item id.
            /// </summary>
            internal SalesInvoiceItem gvs()
            {
                var available = gvr.gvp.availableExistingItems.Where(gvr.gvq).ToList();
                if (!available.Any()) return null;
                // itemDto.Price is nullable, so a null price never matches here and such DTOs fall
                // through to the quantity and weight check.
                var exactMatch = available.FirstOrDefault(i => i.Quantity == safeQuantity && i.Weight == safeWeight && i.Price == gvr.itemDto.Price);
                if (exactMatch != null) return exactMatch;
                var qtyWeightMatch = available.FirstOrDefault(i => i.Quantity == safeQuantity && i.Weight == safeWeight);
                if (qtyWeightMatch != null) return qtyWeightMatch;
                // For example, with candidates A (2, 10, 500) and B (2, 10, 600), a DTO priced 600
                // picks B. A DTO priced 700 picks A at the second tier, because A comes first in
                // list order.
                return available.First();
            }
        }
        private sealed class xx
        {
            public SalesInvoiceItem oldItem;

            public xx()
            {
            }

            internal bool gvv(AssignedCargoItemDto a)
            {
                // An old item without a cargo item matches no assignment. Otherwise it matches the
                // assignments that carry the same CargoItemId.
                if (oldItem.CargoItemId.HasValue)
                {
                    return a.CargoItemId == oldItem.CargoItemId.Value;
                }

                return false;
            }
        }
        private sealed class xy
        {
            public AssignedCargoItemDto assignment;

            public xy()
            {
            }
        }
        private sealed class xz
        {
            public string prefixStr;

            public xz()
            {
            }

            /// <summary>
            /// Returns the integer that follows prefixStr in c, or 0 when that text is not an
            /// integer. c must be at least as long as prefixStr, because Substring throws
            /// otherwise. For example, with prefixStr "INV", "INV00042" gives 42 and "INVX1" gives
            /// 0.
            /// </summary>
            internal int gvw(string c)
            {
                if (!int.TryParse(c.Substring(prefixStr.Length), out var result))
                {
                    return 0;
                }

                return result;
            }
        }
        private sealed class ya
        {
            public Customer customer;

            public DateTime targetDate;

            public DateTime targetDateEnd;

            public ya()
            {
            }
        }
        private sealed class yb
        {
            public string prefixStr;

            public yb()
            {
            }

            /// <summary>
            /// Uses the same parsing rule as xz.gvw, so an unparsable suffix gives 0.
            /// </summary>
            internal int gvx(string c)
            {
                if (!int.TryParse(c.Substring(prefixStr.Length), out var result))
                {
                    return 0;
                }

                return result;
            }
        }
        private sealed class ye
        {
            public SalesInvoiceFilterDto filter;

            public int cashSalesPersonId;

            public List<int> pagedIds;

            public int completedPersonId;

            public ye()
            {
            }

            internal SalesInvoiceListDto gvy(SalesInvoice x)
            {
                // A missing customer or person makes CustomerLegacyId 0. CustomerName falls back
                // to TemporaryCustomerName and then to a fixed placeholder. HasSettledItems is
                // true when any item's cargo item is settled in legacy, or the manifest of that
                // cargo item's reception is. IsSystemInvoice is false when there is no customer,
                // because the lifted comparison with null is false.
                return new SalesInvoiceListDto
                {
                    Id = x.Id,
                    InvoiceCode = x.InvoiceCode,
                    CustomerLegacyId = x.Customer?.Person?.LegacyId ?? 0,
                    CustomerPersonId = x.Customer?.PersonId,
                    CustomerName = x.Customer?.Person.FullName ?? x.TemporaryCustomerName ?? "نامشخص",
                    CustomerMobile = x.Customer?.Person.Mobile,
                    Status = x.Status,
                    FinalAmount = x.FinalAmount,
                    CreditAmount = x.CreditAmount,
                    Note = x.Note,
                    CreatedAt = x.CreatedAt,
                    HasSettledItems = x.Items.Any(i => i.CargoItem != null && (i.CargoItem.IsSettledInLegacy || (i.CargoItem.CargoReception != null && i.CargoItem.CargoReception.Manifest != null && i.CargoItem.CargoReception.Manifest.IsSettledInLegacy))),
                    IsSingleSale = x.IsSingleSale,
                    IsSystemInvoice = x.Customer?.Person?.LegacyId == completedPersonId
                };
            }
        }
        private sealed class yj
        {
            public string shortCode;

            public yj()
            {
            }
        }
    }
