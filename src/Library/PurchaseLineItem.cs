/*
 * Describes one purchase line and converts it to the bill line contract for each bill layout. The
 * private AsBillLine fills the fields every layout shares. Each public method then adds only the
 * fields its own layout carries. The item layout gets the item, quantities, discount and unit
 * price. The professional layout gets the account and date, and the miscellaneous and service
 * layouts get only the account.
 */
using MYOB.AccountRight.SDK.Contracts;
using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;
using MYOB.AccountRight.SDK.Contracts.Version2.Inventory;
using MYOB.AccountRight.SDK.Contracts.Version2.Purchase;
using MYOB.AccountRight.SDK.Contracts.Version2.Sale;
using MYOB.AccountRight.SDK.Service;
using System;

namespace PriraTor.Connectors.MyobAccountRight.Library
{
    public class PurchaseLineItem
    {
        public string Description { get; set; }
        public Guid? JobUID { get; set; }
        public Guid? TaxCodeUID { get; set; }
        public Decimal Total { get; set; }
        public Guid? AccountUID { get; set; }
        public DateTime? Date { get; set; }
        public Decimal Quantity { get; set; }
        public Decimal Discount { get; set; }
        /// <summary>
        /// ItemUID, Quantity, ReceivedQuantity, Discount and UnitPrice are read only by
        /// AsItemBillLine, and Date only by AsProfessionalBillLine.
        /// </summary>
        public Guid? ItemUID { get; set; }
        public Decimal ReceivedQuantity { get; set; }
        public Decimal UnitPrice { get; set; }

        /// <summary>
        /// Generic over the line type so the shared fields are mapped in one place for all four
        /// layouts.
        /// </summary>
        private LineType AsBillLine<LineType>() where LineType : BillLine, new()
        {
            var line = new LineType();
            // Every line produced here is marked as a transaction line.
            line.Type = InvoiceLineType.Transaction;
            line.Description = Description;
            line.Total = Total;
            line.Job = ApiClient.GuidToLink<JobLink>(JobUID);
            line.TaxCode = ApiClient.GuidToLink<TaxCodeLink>(TaxCodeUID);
            return line;
        }

        public ItemBillLine AsItemBillLine()
        {
            var line = AsBillLine<ItemBillLine>();
            line.Item = ApiClient.GuidToLink<ItemLink>(ItemUID);
            // Quantity and ReceivedQuantity are mapped independently, so a line billed for 5 and
            // received for 3 carries both values.
            line.BillQuantity = Quantity;
            line.DiscountPercent = Discount;
            line.ReceivedQuantity = ReceivedQuantity;
            line.UnitPrice = UnitPrice;
            return line;
        }

        public MiscellaneousBillLine AsMiscellaneousBillLine()
        {
            var line = AsBillLine<MiscellaneousBillLine>();
            line.Account = ApiClient.GuidToLink<AccountLink>(AccountUID);
            return line;
        }

        public ProfessionalBillLine AsProfessionalBillLine()
        {
            var line = AsBillLine<ProfessionalBillLine>();
            line.Date = Date;
            line.Account = ApiClient.GuidToLink<AccountLink>(AccountUID);
            return line;
        }

        public ServiceBillLine AsServiceBillLine()
        {
            var line = AsBillLine<ServiceBillLine>();
            line.Account = ApiClient.GuidToLink<AccountLink>(AccountUID);
            return line;
        }
    }
}
