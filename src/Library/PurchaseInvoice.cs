/*
 * Holds a supplier bill's header fields and its lines, and turns them into one of four MYOB
 * AccountRight bill contracts: item, miscellaneous, professional or service. Each public As…
 * method first calls the shared generic AsBill to fill the header fields that every layout has. It
 * then builds the line collection by converting each entry of Items with the matching
 * PurchaseLineItem method. No state is kept between calls, so the methods can be called in any
 * order and any number of times.
 */
using MYOB.AccountRight.SDK.Contracts.Version2;
using MYOB.AccountRight.SDK.Contracts.Version2.Contact;
using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;
using MYOB.AccountRight.SDK.Contracts.Version2.Purchase;
using MYOB.AccountRight.SDK.Contracts.Version2.Sale;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PriraTor.Connectors.MyobAccountRight.Library
{
    public class PurchaseInvoice
    {
        public Guid? SupplierUID { get; set; }
        public Guid? CategoryUID { get; set; }
        public DateTime Date { get; set; }
        public string InvoiceNumber { get; set; }
        public Guid? PurchaseOrderUid { get; set; }
        public decimal NetTotal { get; set; }
        public decimal TaxTotal { get; set; }
        public decimal GrossTotal { get; set; }
        public Boolean IsTaxInclusive { get; set; }
        public decimal FreightTotal { get; set; }
        public Guid? FreightTaxCodeUID { get; set; }
        public string Comments { get; set; }
        public string JournalMemo { get; set; }
        public Guid? ForeignCurrencyUid { get; set; }
        /// <summary>
        /// Get-only and created once, so callers fill it with Add rather than by replacing the
        /// list.
        /// </summary>
        public List<PurchaseLineItem> Items { get; } = new List<PurchaseLineItem>();


        /// <summary>
        /// Generic over the bill layout so the header mapping is written once; the new() constraint
        /// lets it create the concrete contract.
        /// </summary>
        private BillType AsBill<BillType>() where BillType : Bill, new()
        {
            var bill = new BillType();
            // A fresh UID is drawn on every call, so converting the same invoice twice yields two
            // bills with different UIDs.
            bill.UID = Guid.NewGuid();
            bill.Date = Date;
            bill.IsTaxInclusive = IsTaxInclusive;
            bill.Status = PurchaseStatus.Open;
            // The three totals are passed through as given; nothing here sums or checks them
            // against Items.
            bill.Subtotal = NetTotal;
            bill.TotalTax = TaxTotal;
            bill.TotalAmount = GrossTotal;
            bill.SupplierInvoiceNumber = InvoiceNumber;
            bill.Order = ApiClient.GuidToLink<PurchaseOrderLink>(PurchaseOrderUid);
            bill.Comment = Comments;
            bill.JournalMemo = JournalMemo;
            bill.Supplier = ApiClient.GuidToLink<SupplierLink>(SupplierUID);
            bill.Category = ApiClient.GuidToLink<CategoryLink>(CategoryUID);
            bill.Freight = FreightTotal;
            bill.FreightTaxCode = ApiClient.GuidToLink<TaxCodeLink>(FreightTaxCodeUID);
            bill.ForeignCurrency = ApiClient.GuidToLink<CurrencyLink>(ForeignCurrencyUid);
            return bill;
        }

        public ItemBill AsItemBill()
        {
            var bill = AsBill<ItemBill>();
            // Select is deferred, so lines are converted only when Lines is enumerated, and any
            // later change to Items shows up then.
            bill.Lines = Items.Select(item => item.AsItemBillLine());
            return bill;
        }

        public MiscellaneousBill AsMiscellaneousBill()
        {
            var bill = AsBill<MiscellaneousBill>();
            bill.Lines = Items.Select(item => item.AsMiscellaneousBillLine());
            return bill;
        }

        public ProfessionalBill AsProfessionalBill()
        {
            var bill = AsBill<ProfessionalBill>();
            bill.Lines = Items.Select(item => item.AsProfessionalBillLine());
            return bill;
        }

        public ServiceBill AsServiceBill()
        {
            var bill = AsBill<ServiceBill>();
            bill.Lines = Items.Select(item => item.AsServiceBillLine());
            return bill;
        }
    }
}
