using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Trading.Core.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;

namespace Quanobex.Trading.Core.Entities
{
    /// <summary>
    /// Received stock line. Quantity and Weight are the base amounts; RemainQuantity and
    /// RemainWeight are what is still available and can go negative.
    /// </summary>
    public class CargoItem : Quanobex.Shared.Kernel.Domain.BaseEntity, IMultiLocationEntity
    {
        public int CargoReceptionId { get; set; }
        public CargoReception CargoReception { get; set; } = null!;

        public int ProductId { get; set; }
        public Product Product { get; set; } = null!;

        // 🚀 ذخیره‌سازی عنوان و گرید به صورت متن ساده برای تطابق با تریگرهای قبلی دیتابیس و جلوگیری از کرش در Grid
        public string ProductName { get; set; } = string.Empty;
        /// <summary>
        /// Title and Grade have no initializer and can be null.
        /// </summary>
        public string Title { get; set; }
        public string Grade { get; set; }

        // مقادیر ثابت (به اصطلاح Fixed) که در لحظه ثبت سند وارد می‌شوند
        public InventoryControlMethod ControlMethod { get; set; } = InventoryControlMethod.Quantity;
        public decimal Quantity { get; set; }
        public decimal Weight { get; set; }
        public decimal UnitPrice { get; set; }
        /// <summary>
        /// Nullable and never computed here from Quantity times UnitPrice.
        /// </summary>
        public decimal? LineTotal { get; set; }

        // مقادیر زنده و پویا (In-Flight) مخصوص مدیریت حواله‌های خروجی
        public decimal RemainQuantity { get; set; }
        public decimal RemainWeight { get; set; }

        // پرچم‌های عملیاتی جهت مدیریت اختیاری و اتوماتیک بسته شدن ردیف
        public bool IsClosed { get; set; }
        public bool IsManuallyClosed { get; set; }
        /// <summary>
        /// Both flags mark a base that FinalizeBaseValues filled in, which RevertSystemFixedValues
        /// later undoes.
        /// </summary>
        public bool IsSystemFixedWeight { get; set; } // مجوز آزادسازی پایه وزنی در هنگام تهی شدن موجودی
        public bool IsSystemFixedQuantity { get; set; } // مجوز آزادسازی پایه تعدادی در هنگام تهی شدن موجودی

        // ساختار فشرده سوابق قیمت‌گذاری پله‌ای
        public string? CategoryPricesJson { get; set; }

        // فیلدهای تحلیلی و لاگینگ قیمت‌گذاری در واسط ویرایش
        public decimal? MinPrice { get; set; }
        public decimal? MaxPrice { get; set; }
        public decimal? DefaultPrice { get; set; }
        public bool IsSettledInLegacy { get; set; }
        public string? TrackingLog { get; set; }
        public string? PriceTrackingLog { get; set; }
        /// <summary>
        /// Defaults to location 1, the same as BaseDocumentEntity.
        /// </summary>
        public int LocationId { get; set; } = 1;

        // نگهداری شناسه بسته‌بندی و همچنین وزن بسته‌بندی ردیف
        public int? PackagingTypeId { get; set; }
        public PackagingType? PackagingType { get; set; }
        public decimal? PackagingWeight { get; set; }

        public int? LegacyBarnamehId { get; set; }


        // وزن جاری و تعدیل‌شده توزین‌ی جهت گزارشات عملیاتی مالیاتی
        [NotMapped]
        public decimal DisplayWeight
        {
            // With no base weight and a negative remainder, all weight so far was dispatched
            // without a base; the average per funded unit is scaled up to the full quantity. For
            // example, Quantity 10, RemainQuantity 6 and RemainWeight -20 give 4 funded units, 5
            // per unit and 50.
            get
            {
                if (Weight == 0 && RemainWeight < 0)
                {
                    decimal fundedQty = Quantity - RemainQuantity;
                    if (fundedQty > 0)
                    {
                        decimal ratio = Math.Abs(RemainWeight) / fundedQty;
                        return Math.Round(Quantity * ratio, 3);
                    }
                    // With no funded quantity there is no ratio, so the dispatched weight itself
                    // is shown.
                    return Math.Abs(RemainWeight);
                }
                return Weight;
            }
        }

        [NotMapped]
        public decimal DisplayRemainWeight
        {
            // Same ratio as DisplayWeight applied to the units left; the earlier example shows 6 ×
            // 5 = 30.
            get
            {
                if (Weight == 0 && RemainWeight < 0)
                {
                    decimal fundedQty = Quantity - RemainQuantity;
                    if (fundedQty > 0)
                    {
                        // A closed line with units left shows zero weight left.
                        if (IsClosed && RemainQuantity > 0) return 0;
                        decimal ratio = Math.Abs(RemainWeight) / fundedQty;
                        return Math.Round(RemainQuantity * ratio, 3);
                    }
                    return 0;
                }
                return RemainWeight;
            }
        }

        // تعداد جاری و تطبیق‌شده عملیاتی
        [NotMapped]
        public decimal DisplayQuantity
        {
            // Mirror of DisplayWeight with the axes swapped: weight per unit comes from the
            // dispatched weight over the negative remaining count, and the result is rounded to
            // whole units.
            get
            {
                if (Quantity == 0 && RemainQuantity < 0)
                {
                    decimal fundedWeight = Weight - RemainWeight;
                    if (fundedWeight > 0)
                    {
                        decimal ratio = fundedWeight / Math.Abs(RemainQuantity);
                        // Guards against division by zero.
                        if (ratio > 0)
                        {
                            return Math.Round(Weight / ratio, 0);
                        }
                    }
                    return Math.Abs(RemainQuantity);
                }
                return Quantity;
            }
        }

        [NotMapped]
        public decimal DisplayRemainQuantity
        {
            get
            {
                if (Quantity == 0 && RemainQuantity < 0)
                {
                    decimal fundedWeight = Weight - RemainWeight;
                    if (fundedWeight > 0)
                    {
                        // A closed line with weight left shows zero units left.
                        if (IsClosed && RemainWeight > 0) return 0;
                        decimal ratio = fundedWeight / Math.Abs(RemainQuantity);
                        if (ratio > 0)
                        {
                            return Math.Round(RemainWeight / ratio, 0);
                        }
                    }
                    return 0;
                }
                return RemainQuantity;
            }
        }

        /// <summary>
        /// ارزیابی و بستن روند تحویل ردیف
        /// </summary>
        public void EvaluateStatus(bool allowNegativeInventory)
        {
            // A manual close wins over every automatic check.
            if (IsManuallyClosed) return; // در حالت بسته‌شدن دستی سیکل خودکار بایپس می‌شود

            // اگر ردیف به صورت سیستمی بسته شده باشد و پایه قطعی خودکار تثبیت شده باشد، سیکل مجدداً نمی‌گردد
            if (IsClosed && Weight == 0 && RemainWeight < 0) return;
            if (IsClosed && Quantity == 0 && RemainQuantity < 0) return;

            // در صورت فعال بودن تخصیص منفی، هرگز ردیف را به صورت اتوماتیک نمی‌بندیم تا حواله‌های ترازنشده صادر شوند
            if (allowNegativeInventory)
            {
                // With negative stock allowed the line is always reopened, even if it is fully
                // used.
                IsClosed = false;
                return;
            }

            // The control method picks the primary axis; the other axis is used only when the
            // primary base is zero.
            if (ControlMethod == InventoryControlMethod.Weight)
            {
                if (Weight > 0)
                {
                    IsClosed = RemainWeight <= 0;
                }
                else if (Quantity > 0)
                {
                    IsClosed = RemainQuantity <= 0;
                }
                else
                {
                    // With no base on either axis the line stays open.
                    IsClosed = false;
                }
            }
            else
            {
                if (Quantity > 0)
                {
                    IsClosed = RemainQuantity <= 0;
                }
                else if (Weight > 0)
                {
                    IsClosed = RemainWeight <= 0;
                }
                else
                {
                    IsClosed = false;
                }
            }
        }
        /// <summary>
        /// Turns a system-fixed base back into "no base": the traded amount is kept as a negative
        /// remainder. Weight 50 with RemainWeight 30 becomes 0 and -20.
        /// </summary>
        public bool RevertSystemFixedValues()
        {
            bool changed = false;

            if (IsSystemFixedWeight)
            {
                decimal traded = Weight - RemainWeight;
                Weight = 0m;
                RemainWeight = -traded;
                IsSystemFixedWeight = false;
                changed = true;
            }

            if (IsSystemFixedQuantity)
            {
                decimal traded = Quantity - RemainQuantity;
                Quantity = 0m;
                RemainQuantity = -traded;
                IsSystemFixedQuantity = false;
                changed = true;
            }

            // Returns true if either axis was reverted.
            return changed; // در صورت تغییر مقادیر سیستمی، به خارج اعلام می‌شود که باید محاسبات کل سند مجدداً بروز شود
        }

        public void DecreaseInventory(decimal quantity, decimal weight, bool allowNegativeInventory)
        {
            // Any nonzero movement clears both closes and undoes the fixed bases before the
            // remainder changes, so the negative-remainder form is what gets adjusted.
            if (quantity != 0m || weight != 0m)
            {
                IsClosed = false;
                IsManuallyClosed = false;
                RevertSystemFixedValues();
            }
            RemainQuantity -= quantity;
            RemainWeight -= weight;
            // Evaluation runs even when the amounts are zero, so flags can change on a no-op call.
            EvaluateStatus(allowNegativeInventory);
        }

        public void IncreaseInventory(decimal quantity, decimal weight)
        {
            if (quantity != 0m || weight != 0m)
            {
                IsClosed = false;
                IsManuallyClosed = false;
                RevertSystemFixedValues();
            }
            RemainQuantity += quantity;
            RemainWeight += weight;
            // Passing true always leaves the line open after an increase.
            EvaluateStatus(true); // حالت افزایش موجودی همیشه بسته‌شدن ردیف را می‌شکند و نیاز به مقدار منفی ندارد
        }

        public void AdjustBaseCapacity(decimal newQuantity, decimal newWeight, bool isSystemQuantity, bool isSystemWeight, bool allowNegativeInventory)
        {
            // Reverting comes first, so the deltas below are measured against the unfixed base.
            if (newQuantity != Quantity || newWeight != Weight || (IsSystemFixedQuantity && !isSystemQuantity) || (IsSystemFixedWeight && !isSystemWeight))
            {
                IsClosed = false;
                IsManuallyClosed = false;
                RevertSystemFixedValues();
            }

            decimal deltaQty = newQuantity - Quantity;
            decimal deltaWeight = newWeight - Weight;

            Quantity = newQuantity;
            Weight = newWeight;
            // Remainders move by the change in base, which keeps base minus remainder (the traded
            // amount) constant.
            RemainQuantity += deltaQty;
            RemainWeight += deltaWeight;

            IsSystemFixedQuantity = isSystemQuantity;
            IsSystemFixedWeight = isSystemWeight;

            EvaluateStatus(allowNegativeInventory);
        }
        public bool FinalizeBaseValues(bool isManualClose)
        {
            bool fixedValuesApplied = false;

            // A log that is missing or unreadable is replaced by an empty list, so older entries
            // in a corrupt log are lost once it is rewritten.
            List<object> trackList = new List<object>();
            if (!string.IsNullOrWhiteSpace(TrackingLog))
            {
                try
                {
                    trackList = JsonSerializer.Deserialize<List<object>>(TrackingLog) ?? new List<object>();
                }
                catch { /* ایمنی در برابر لاگ‌های خراب شده قدیمی */ }
            }

            // Uses local server time, not TrueAppTime.TehranTime.
            string currentTime = DateTime.Now.ToString("HH:mm yyyy/MM/dd");

            // -------------------------------------------------------------
            // ۱. ثبت خودکار قطعی کردن وزن پایه و آزادسازی مقادیر منفی موجودی
            // -------------------------------------------------------------
            if (Weight == 0 && RemainWeight < 0)
            {
                decimal tradedQty = Quantity - RemainQuantity;
                decimal totalTradedWeight = Math.Abs(RemainWeight);

                // With nothing dispatched against the quantity, no weight can be fixed.
                if (tradedQty > 0)
                {
                    decimal finalizedWeight = totalTradedWeight;

                    // 💡 منطق اختصاصی تقسیم تناسبی (Pro-rata)
                    // در صورت بستن دستی ردیفی که هنوز تعداد باقیمانده دارد،
                    // وزن قطعی به نسبت میانگین وزن هر واحد برای کل تعداد پایه محاسبه می‌شود
                    if (isManualClose && RemainQuantity > 0)
                    {
                        // Example: 4 units traded at 20 kg gives 5 kg per unit; Quantity 10 fixes
                        // the weight at 50 and leaves RemainWeight at 30.
                        decimal avgItemWeight = totalTradedWeight / tradedQty;
                        finalizedWeight = Math.Round(Quantity * avgItemWeight, 3);
                    }

                    Weight = finalizedWeight;
                    // Without the pro-rata step the remainder is zero.
                    RemainWeight = finalizedWeight - totalTradedWeight; // باقیمانده نهایی به حالت مثبت متقارن همگام‌سازی می‌شود
                    IsSystemFixedWeight = true;

                    trackList.Add(new
                    {
                        Time = currentTime,
                        Change = $"تثبیت خودکار وزن پایه به {finalizedWeight} کیلوگرم"
                    });

                    fixedValuesApplied = true;
                }
            }

            // -------------------------------------------------------------
            // ۲. ثبت خودکار قطعی کردن تعداد پایه و آزادسازی مقادیر منفی موجودی
            // -------------------------------------------------------------
            if (Quantity == 0 && RemainQuantity < 0)
            {
                // Uses the weight that step 1 may just have set.
                decimal tradedWeight = Weight - RemainWeight;
                decimal totalTradedQty = Math.Abs(RemainQuantity);

                if (tradedWeight > 0)
                {
                    decimal finalizedQty = totalTradedQty;

                    // مشابه محاسبه تفکیک تناسبی کالا در حالت ترکیبی
                    if (isManualClose && RemainWeight > 0)
                    {
                        // Weight per unit; rounding keeps the fixed count whole, so the remainder
                        // may not be exact.
                        decimal avgItemQty = tradedWeight / totalTradedQty;
                        if (avgItemQty > 0)
                        {
                            finalizedQty = Math.Round(Weight / avgItemQty, 0);
                        }
                    }

                    Quantity = finalizedQty;
                    RemainQuantity = finalizedQty - totalTradedQty;
                    IsSystemFixedQuantity = true;

                    trackList.Add(new
                    {
                        Time = currentTime,
                        Change = $"تثبیت خودکار تعداد پایه به {finalizedQty} عدد"
                    });

                    fixedValuesApplied = true;
                }
            }

            // ذخیره‌سازی مجدد سوابق شفافیت سیستمی فقط در صورت بروز تغییرات واقعی اتوماتیک
            if (fixedValuesApplied)
            {
                // The log is rewritten only when something was fixed.
                TrackingLog = JsonSerializer.Serialize(trackList);
            }

            return fixedValuesApplied;
        }
    }
}
