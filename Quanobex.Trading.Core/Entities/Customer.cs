/*
 * Links a person record to a customer role. It carries an optional category and a set of
 * shipper-source links held in CustomerShipper rows.
 */
using Quanobex.Shared.Kernel.Domain;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Trading.Core.Enums;
using System;
using System.Collections.Generic;

namespace Quanobex.Trading.Core.Entities
{
    public class Customer : BaseEntity
    {
        public int PersonId { get; set; }
        public Person Person { get; set; } = null!;

        /// <summary>
        /// New customers default to the InPerson type unless another type is assigned.
        /// </summary>
        public CustomerType Type { get; set; } = CustomerType.InPerson;
        public string? Alias { get; set; } // کد مشتری

        public int? CategoryId { get; set; }
        public CustomerCategory? Category { get; set; }

        // ارتباط چندگانه مشتری با چند فروشنده 
        public virtual ICollection<CustomerShipper> CustomerShippers { get; set; } = new List<CustomerShipper>();
    }
}
