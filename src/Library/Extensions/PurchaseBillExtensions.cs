/*
 * Turns each of the four AccountRight purchase order kinds into a matching new bill. Each public
 * converter creates the bill and calls CopyPurchaseOrderToBill for the header fields every kind
 * shares. It then sets the bill type and any kind-specific header fields, and maps the order lines
 * to new bill lines. Entity references such as supplier, category, tax codes, accounts, items and
 * jobs are rebuilt by CloneToEntityUidLink as fresh links holding only the UID, so the bill shares
 * no link objects with the order.
 */
using System;
using System.Linq;
using MYOB.AccountRight.SDK.Contracts.Version2.Contact;
using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;
using MYOB.AccountRight.SDK.Contracts.Version2.Inventory;
using MYOB.AccountRight.SDK.Contracts.Version2.Purchase;
using MYOB.AccountRight.SDK.Contracts.Version2.Sale;
using PriraTor.Connectors.Sdk.Common;

namespace PriraTor.Connectors.MyobAccountRight.Library.Extensions
{
    internal static class PurchaseBillExtensions
    {
        /// <summary>
        /// Item bills take delivery status, comment, promised date and shipping method from the
        /// order, and their lines keep quantities, discount and unit price alongside the shared
        /// fields.
        /// </summary>
        public static ItemBill ToItemBill( this ItemPurchaseOrder purchase_order )
        {
            var bill = new ItemBill();

            // The shared header copy runs first; the fields set after it are ones it does not
            // touch.
            CopyPurchaseOrderToBill<ItemPurchaseOrderLine, ItemBillLine>( purchase_order, bill );

            bill.BillType = BillType.Item;

            // The order's OrderDeliveryStatus becomes the bill's BillDeliveryStatus.
            bill.BillDeliveryStatus = purchase_order.OrderDeliveryStatus;
            bill.Comment = purchase_order.Comment;
            bill.PromisedDate = purchase_order.PromisedDate;
            bill.ShippingMethod = purchase_order.ShippingMethod;

            // ToList runs the query now, so the bill holds its own line objects, and later changes
            // to the order's lines do not reach it; an order with zero lines gives an empty list.
            bill.Lines = ( from order_line in purchase_order.Lines.NonNull( )
                           select new ItemBillLine
                           {
                               Description = order_line.Description,
                               BillQuantity = order_line.BillQuantity,
                               DiscountPercent = order_line.DiscountPercent,
                               Item = order_line.Item.CloneToEntityUidLink( ),
                               Job = order_line.Job.CloneToEntityUidLink( ),
                               ReceivedQuantity = order_line.ReceivedQuantity,
                               TaxCode = order_line.TaxCode.CloneToEntityUidLink( ),
                               Total = order_line.Total,
                               Type = order_line.Type,
                               UnitPrice = order_line.UnitPrice
                           } ).ToList( );

            return bill;
        }



        /// <summary>
        /// Unlike the item, professional and service converters, this one copies no delivery
        /// status, comment, promised date or shipping method, only the shared header and the lines.
        /// </summary>
        public static MiscellaneousBill ToMiscellaneousBill( this MiscellaneousPurchaseOrder purchase_order )
        {
            var bill = new MiscellaneousBill( );

            CopyPurchaseOrderToBill<MiscellaneousPurchaseOrderLine, MiscellaneousBillLine>( purchase_order, bill );

            bill.BillType = BillType.Miscellaneous;

            bill.Lines = ( from order_line in purchase_order.Lines.NonNull( )
                           select new MiscellaneousBillLine
                           {
                               Description = order_line.Description,
                               Account = order_line.Account.CloneToEntityUidLink( ),
                               Job = order_line.Job.CloneToEntityUidLink( ),
                               TaxCode = order_line.TaxCode.CloneToEntityUidLink( ),
                               Total = order_line.Total,
                               Type = order_line.Type
                           } ).ToList( );

            return bill;
        }



        /// <summary>
        /// Professional bills copy delivery status, comment and promised date but not shipping
        /// method, and each line keeps its own Date.
        /// </summary>
        public static ProfessionalBill ToProfessionalBill( this ProfessionalPurchaseOrder purchase_order )
        {
            var bill = new ProfessionalBill( );

            CopyPurchaseOrderToBill<ProfessionalPurchaseOrderLine, ProfessionalBillLine>( purchase_order, bill );

            bill.BillType = BillType.Professional;

            bill.BillDeliveryStatus = purchase_order.OrderDeliveryStatus;
            bill.Comment = purchase_order.Comment;
            bill.PromisedDate = purchase_order.PromisedDate;

            bill.Lines = ( from order_line in purchase_order.Lines.NonNull( )
                           select new ProfessionalBillLine
                           {
                               Description = order_line.Description,
                               Account = order_line.Account.CloneToEntityUidLink( ),
                               Date = order_line.Date,
                               Job = order_line.Job.CloneToEntityUidLink( ),
                               TaxCode = order_line.TaxCode.CloneToEntityUidLink( ),
                               Total = order_line.Total,
                               Type = order_line.Type
                           } ).ToList( );

            return bill;
        }



        /// <summary>
        /// Service bills copy the same header extras as item bills, but their lines carry an
        /// account link instead of item quantities and prices.
        /// </summary>
        public static ServiceBill ToServiceBill( this ServicePurchaseOrder purchase_order )
        {
            var bill = new ServiceBill( );

            CopyPurchaseOrderToBill<ServicePurchaseOrderLine, ServiceBillLine>( purchase_order, bill );

            bill.BillType = BillType.Service;

            bill.BillDeliveryStatus = purchase_order.OrderDeliveryStatus;
            bill.Comment = purchase_order.Comment;
            bill.PromisedDate = purchase_order.PromisedDate;
            bill.ShippingMethod = purchase_order.ShippingMethod;

            bill.Lines = ( from order_line in purchase_order.Lines.NonNull( )
                           select new ServiceBillLine
                           {
                               Description = order_line.Description,
                               Account = order_line.Account.CloneToEntityUidLink( ),
                               Job = order_line.Job.CloneToEntityUidLink( ),
                               TaxCode = order_line.TaxCode.CloneToEntityUidLink( ),
                               Total = order_line.Total,
                               Type = order_line.Type
                           } ).ToList( );

            return bill;
        }




        /// <summary>
        /// The generic parameters let any PurchaseOrderWithLines and BillWithLines pair share this
        /// header copy; lines are left for the caller to fill.
        /// </summary>
        private static void CopyPurchaseOrderToBill<OrderLineType, BillLineType>( PurchaseOrderWithLines<OrderLineType> purchase_order, BillWithLines<BillLineType> purchase_bill )
                            where OrderLineType : OrderLine, new( )
                            where BillLineType : BillLine, new( )
        {
            // The bill gets a new UID, not the order's, so it is a separate record; the order's
            // UID survives only in the Order link below.
            purchase_bill.UID = Guid.NewGuid( );
            purchase_bill.AppliedToDate = purchase_order.AppliedToDate;
            purchase_bill.BalanceDueAmount = purchase_order.BalanceDueAmount;
            purchase_bill.Category = purchase_order.Category.CloneToEntityUidLink( );
            purchase_bill.Date = purchase_order.Date;
            purchase_bill.Freight = purchase_order.Freight;
            purchase_bill.FreightTaxCode = purchase_order.FreightTaxCode.CloneToEntityUidLink( );
            purchase_bill.IsReportable = purchase_order.IsReportable;
            purchase_bill.IsTaxInclusive = purchase_order.IsTaxInclusive;
            purchase_bill.JournalMemo = purchase_order.JournalMemo;
            purchase_bill.Number = purchase_order.Number;
            // The Order link ties the bill back to its source order by UID alone.
            purchase_bill.Order = new PurchaseOrderLink { UID = purchase_order.UID };
            purchase_bill.ShipToAddress = purchase_order.ShipToAddress;
            // Status is set to Open whatever the order's status was.
            purchase_bill.Status = PurchaseStatus.Open;
            purchase_bill.Subtotal = purchase_order.Subtotal;
            purchase_bill.Supplier = purchase_order.Supplier.CloneToEntityUidLink( );
            purchase_bill.SupplierInvoiceNumber = purchase_order.SupplierInvoiceNumber;

            // Terms is a new object filled field by field, so the bill does not share the order's
            // terms; purchase_order.Terms must be non-null, or the reads below throw
            // NullReferenceException.
            purchase_bill.Terms = new InvoiceTerms( );
            purchase_bill.Terms.BalanceDueDate = purchase_order.Terms.BalanceDueDate;
            purchase_bill.Terms.Discount = purchase_order.Terms.Discount;
            purchase_bill.Terms.DiscountDate = purchase_order.Terms.DiscountDate;
            purchase_bill.Terms.DiscountExpiryDate = purchase_order.Terms.DiscountExpiryDate;
            purchase_bill.Terms.DiscountForEarlyPayment = purchase_order.Terms.DiscountForEarlyPayment;
            purchase_bill.Terms.DueDate = purchase_order.Terms.DueDate;
            purchase_bill.Terms.PaymentIsDue = purchase_order.Terms.PaymentIsDue;

            // Totals and tax are copied as they stand, not recomputed from the new lines.
            purchase_bill.TotalAmount = purchase_order.TotalAmount;
            purchase_bill.TotalTax = purchase_order.TotalTax;
        }



        /// <summary>
        /// Because this is an extension method, calling it on a null property does not throw; it
        /// returns null. Otherwise it builds a new link of the compile-time type LinkType carrying
        /// only the UID, so a supplier link with UID X becomes a new link with UID X and every
        /// other property left at its default.
        /// </summary>
        private static LinkType CloneToEntityUidLink<LinkType>( this LinkType entity_link )
                                    where LinkType : BaseLink, new( )
        {
            if( entity_link == null )
                return null;

            var new_link = new LinkType( );
            new_link.UID = entity_link.UID;
            return new_link;
        }
    }
}
