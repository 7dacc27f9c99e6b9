/*
 * Holds a customer sale's header fields, terms and lines, and turns them into one of five MYOB
 * AccountRight invoice contracts: item, miscellaneous, professional, service or time billing. Each
 * public As… method calls the generic AsInvoice to copy the shared header fields, then builds
 * Lines by mapping every SalesLineItem through the converter for the same layout. No state is kept
 * between calls, so the methods can be called in any order and more than once.
 */
using MYOB.AccountRight.SDK.Contracts.Version2.Contact;
using MYOB.AccountRight.SDK.Contracts.Version2.Sale;
using System;
using System.Collections.Generic;
using System.Linq;
using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;
using MYOB.AccountRight.SDK.Contracts.Version2;
using MYOB.AccountRight.SDK.Service;
using MYOB.AccountRight.SDK;
using MYOB.AccountRight.SDK.Contracts;
using MYOB.AccountRight.SDK.Contracts.Version2.Inventory;

namespace PriraTor.Connectors.MyobAccountRight.Library
{
    public class SalesInvoice
    {
        public String InvoiceNumber { get; set; }
        public DateTime Date { get; set; }
        public String CustomerPurchaseOrderNumber { get; set; }
        public Guid? CustomerUID { get; set; }
        public DateTime? PromisedDate { get; set; }
        public String ShipToAddress { get; set; }
        public Boolean IsTaxInclusive { get; set; }
        public decimal NetTotal { get; set; }
        public decimal FreightTotal { get; set; }
        public Guid? FreightTaxCodeUID { get; set; }
        public decimal TaxTotal { get; set; }
        public decimal GrossTotal { get; set; }
        public Guid? CategoryUID { get; set; }
        public Guid? SalesPersonUID { get; set; }
        public String Comment { get; set; }
        public String ShippingMethod { get; set; }
        public String JournalMemo { get; set; }
        public String ReferralSource { get; set; }
        /// <summary>
        /// Passed straight through to the invoice's InvoiceDeliveryStatus.
        /// </summary>
        public MYOB.AccountRight.SDK.Contracts.Version2.Sale.DocumentAction InvoiceDeliveryStatus { get; set; }
        public Guid? SalesOrderUID { get; set; }
        /// <summary>
        /// Get-only and created with the object, so callers set its members in place; AsInvoice
        /// hands this object to every invoice it builds.
        /// </summary>
        public InvoiceTerms Terms { get; } = new InvoiceTerms();
        /// <summary>
        /// Get-only list; callers add lines to it before converting.
        /// </summary>
        public List<SalesLineItem> Items { get; } = new List<SalesLineItem>();

        /// <summary>
        /// Shared header mapping for every invoice layout; the new() constraint lets it create the
        /// concrete invoice type.
        /// </summary>
        private InvoiceType AsInvoice<InvoiceType>() where InvoiceType : Invoice, new()
        {
            var invoice = new InvoiceType();
            // A new UID is generated on each conversion, so two calls give two distinct invoices.
            invoice.UID = Guid.NewGuid();
            invoice.Number = InvoiceNumber;
            invoice.Date = Date;
            invoice.CustomerPurchaseOrderNumber = CustomerPurchaseOrderNumber;
            invoice.Customer = ApiClient.GuidToLink<CustomerLink>(CustomerUID);
            invoice.PromisedDate = PromisedDate;
            invoice.ShipToAddress = ShipToAddress;
            invoice.Terms = Terms;
            invoice.IsTaxInclusive = IsTaxInclusive;
            // NetTotal maps to Subtotal. TaxTotal and GrossTotal below are copied too, and none of
            // the three is recomputed from Items.
            invoice.Subtotal = NetTotal;
            // Every invoice built here starts in the open sale status.
            invoice.Status = SaleStatus.Open;
            invoice.Freight = FreightTotal;
            invoice.FreightTaxCode = ApiClient.GuidToLink<TaxCodeLink>(FreightTaxCodeUID);
            invoice.TotalTax = TaxTotal;
            invoice.TotalAmount = GrossTotal;
            invoice.Category = ApiClient.GuidToLink<CategoryLink>(CategoryUID);
            // The salesperson is linked as a card, not as a customer or supplier link.
            invoice.Salesperson = ApiClient.GuidToLink<CardLink>(SalesPersonUID);
            invoice.Comment = Comment;
            invoice.ShippingMethod = ShippingMethod;
            invoice.JournalMemo = JournalMemo;
            invoice.ReferralSource = ReferralSource;
            invoice.InvoiceDeliveryStatus = InvoiceDeliveryStatus;
            invoice.Order = ApiClient.GuidToLink<SaleOrderLink>(SalesOrderUID);
            return invoice;
        }

        public ItemInvoice AsItemInvoice()
        {
            var invoice = AsInvoice<ItemInvoice>();
            // Select is deferred, so the conversion of Items runs each time Lines is enumerated
            // and reflects the list at that moment.
            invoice.Lines = Items.Select(item => item.AsItemInvoiceLine());
            return invoice;
        }

        public MiscellaneousInvoice AsMiscellaneousInvoice()
        {
            var invoice = AsInvoice<MiscellaneousInvoice>();
            invoice.Lines = Items.Select(item => item.AsMiscellaneousInvoiceLine());
            return invoice;
        }

        public ProfessionalInvoice AsProfessionalInvoice()
        {
            var invoice = AsInvoice<ProfessionalInvoice>();
            invoice.Lines = Items.Select(item => item.AsProfessionalInvoiceLine());
            return invoice;
        }

        public ServiceInvoice AsServiceInvoice()
        {
            var invoice = AsInvoice<ServiceInvoice>();
            invoice.Lines = Items.Select(item => item.AsServiceInvoiceLine());
            return invoice;
        }

        /// <summary>
        /// Uses the time billing line converter, which maps activity, hours, rate and units instead
        /// of an account.
        /// </summary>
        public TimeBillingInvoice AsTimeBillingInvoice()
        {
            var invoice = AsInvoice<TimeBillingInvoice>();
            invoice.Lines = Items.Select(item => item.AsTimeBillingInvoiceLine());
            return invoice;
        }
    }
}
