/*
 * Describes one sales line and converts it to the invoice line contract for each of the five sale
 * layouts. AsInvoiceLine fills the fields that every layout shares. Each public method then adds
 * the fields its own layout needs. Fields a layout does not use are left out of its line rather
 * than rejected, so one SalesLineItem can feed any layout.
 */
using MYOB.AccountRight.SDK;
using MYOB.AccountRight.SDK.Contracts;
using MYOB.AccountRight.SDK.Contracts.Version2.Contact;
using MYOB.AccountRight.SDK.Contracts.Version2.Inventory;
using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;
using MYOB.AccountRight.SDK.Contracts.Version2.Sale;
using MYOB.AccountRight.SDK.Contracts.Version2.TimeBilling;
using MYOB.AccountRight.SDK.Service;
using System;

namespace PriraTor.Connectors.MyobAccountRight.Library
{
    public class SalesLineItem
    {
        public String Description { get; set; }
        /// <summary>
        /// ShipQuantity, UnitPrice and DiscountPercent are read only by AsItemInvoiceLine.
        /// </summary>
        public Decimal ShipQuantity  { get; set; }
        public Decimal UnitPrice { get; set; }
        public Decimal DiscountPercent { get; set; }
        public Decimal Total { get; set; }
        public Guid? AccountUID { get; set; }
        public DateTime? Date { get; set; }
        public Decimal? Hours { get; set; }
        public Guid? ActivityUID { get; set; }
        public Decimal? Units { get; set; }
        public Guid? ItemUID { get; set; }
        public Decimal? Rate { get; set; }
        public Guid? JobUID { get; set; }
        public Guid? TaxCodeUID { get; set; }

        /// <summary>
        /// The shared base mapping; the new() constraint lets one method create each concrete line
        /// type.
        /// </summary>
        private LineType AsInvoiceLine<LineType>() where LineType : InvoiceLine, new()
        {
            var line = new LineType();
            // Every line is created as a transaction line.
            line.Type = InvoiceLineType.Transaction;
            line.Description = Description;
            line.Total = Total;
            line.Job = ApiClient.GuidToLink<JobLink>(JobUID);
            line.TaxCode = ApiClient.GuidToLink<TaxCodeLink>(TaxCodeUID);
            return line;
        }

        public ItemInvoiceLine AsItemInvoiceLine()
        {
            var line = AsInvoiceLine<ItemInvoiceLine>();
            line.DiscountPercent = DiscountPercent;
            line.Item = ApiClient.GuidToLink<ItemLink>(ItemUID);
            line.ShipQuantity = ShipQuantity;
            line.UnitPrice = UnitPrice;
            return line;
        }

        public MiscellaneousInvoiceLine AsMiscellaneousInvoiceLine()
        {
            var line = AsInvoiceLine<MiscellaneousInvoiceLine>();
            line.Account = ApiClient.GuidToLink<AccountLink>(AccountUID);
            // The miscellaneous, professional and service layouts all take the same account link
            // and date.
            line.Date = Date;
            return line;
        }

        public ProfessionalInvoiceLine AsProfessionalInvoiceLine()
        {
            var line = AsInvoiceLine<ProfessionalInvoiceLine>();
            line.Account = ApiClient.GuidToLink<AccountLink>(AccountUID);
            line.Date = Date;
            return line;
        }

        public ServiceInvoiceLine AsServiceInvoiceLine()
        {
            var line = AsInvoiceLine<ServiceInvoiceLine>();
            line.Account = ApiClient.GuidToLink<AccountLink>(AccountUID);
            line.Date = Date;
            return line;
        }

        /// <summary>
        /// The time billing layout takes no account link but the activity. Hours, Rate and Units
        /// stay null when they were not captured.
        /// </summary>
        public TimeBillingInvoiceLine AsTimeBillingInvoiceLine()
        {
            var line = AsInvoiceLine<TimeBillingInvoiceLine>();
            line.Date = Date;
            line.Hours = Hours;
            line.Activity = ApiClient.GuidToLink<ActivityLink>(ActivityUID);
            line.Rate = Rate;
            // The time billing line also carries an item link next to the activity, and it is
            // filled from ItemUID the same way as on item lines.
            line.Item = ApiClient.GuidToLink<ItemLink>(ItemUID);
            line.Units = Units;
            return line;
        }
    }
}
