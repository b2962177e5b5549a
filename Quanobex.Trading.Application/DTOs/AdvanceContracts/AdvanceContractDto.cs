/*
 * Two data shapes for advance contracts: a row for list views and an input used both to create and
 * to update a contract. The row pairs foreign keys with display names and the shipper's legacy id.
 * The input adds vendor, greenhouse, commission, guarantee, date and document details. Both share
 * Type, Status, Quantity, UnitPrice and TotalAmount.
 */
using System;
using System.Collections.Generic;
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Application.DTOs.AdvanceContracts
{
    public class AdvanceContractListDto
    {
        public int Id { get; set; }
        /// <summary>
        /// Set to an empty string so a row never starts with a null code; ShipperName and ItemName
        /// follow the same rule.
        /// </summary>
        public string ContractCode { get; set; } = string.Empty;
        
        public int ShipperId { get; set; }
        public int ShipperLegacyId { get; set; }
        public string ShipperName { get; set; } = string.Empty;
        
        /// <summary>
        /// Nullable, so a row can have no warehouse item, while ItemName still defaults to empty
        /// rather than null.
        /// </summary>
        public int? WarehouseItemId { get; set; }
        public string ItemName { get; set; } = string.Empty;
        
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public AdvanceContractType Type { get; set; }
        public decimal TotalAmount { get; set; }
        public DateTime CreatedAt { get; set; }
        public AdvanceContractStatus Status { get; set; }
        
        public bool HasDocuments { get; set; }
    }

    public class CreateUpdateAdvanceContractDto
    {
        /// <summary>
        /// Nullable here, unlike the list row's ContractCode, so an input may leave the code out.
        /// </summary>
        public string? ContractCode { get; set; }
        public string VendorName { get; set; } = string.Empty;
        public string VendorNationalCode { get; set; } = string.Empty;
        public int ShipperId { get; set; }
        
        public int GreenhouseCount { get; set; }
        public decimal GreenhouseArea { get; set; }
        
        public AdvanceContractType Type { get; set; }
        
        public int? WarehouseItemId { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        
        /// <summary>
        /// Defaults to 10 when a caller or deserializer leaves it unset; every other numeric field
        /// in this class defaults to zero.
        /// </summary>
        public decimal CommissionPercentage { get; set; } = 10;
        /// <summary>
        /// A settable field in its own right; nothing in this class derives it from Quantity and
        /// UnitPrice.
        /// </summary>
        public decimal TotalAmount { get; set; }
        
        public string? GuaranteeDescription { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public AdvanceContractStatus Status { get; set; }
        
        /// <summary>
        /// Starts as an empty list, so readers get no null unless a caller assigns one.
        /// </summary>
        public List<string> DocumentUrls { get; set; } = new List<string>();
    }
}
