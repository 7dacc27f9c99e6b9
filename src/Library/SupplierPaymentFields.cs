/*
 * Holds the inputs for paying a supplier and converts them into a SupplierPayment against a single
 * purchase. AsSupplierPayment links the account, supplier and purchase GUIDs through
 * ApiClient.GuidToLink, pays from an account and marks the payment for printing. Its one line,
 * from GetSupplierPaymentLine, applies the entire Amount to the purchase as a bill.
 */
using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;
using MYOB.AccountRight.SDK.Contracts.Version2.Purchase;
using System;
namespace PriraTor.Connectors.MyobAccountRight.Library
{
    public class SupplierPaymentFields
    {
         public Guid SupplierUID { get; set; }
         public Guid AccountUID { get; set; }
         public DateTime Date { get; set; }
         public decimal Amount { get; set; }
         public string Memo { get; set; }


        public SupplierPayment AsSupplierPayment(Guid purchase_uid)
        {
            var supplier_payment = new SupplierPayment();
            // Each call creates a new UID, so repeated calls produce separate payments.
            supplier_payment.UID = Guid.NewGuid();
            supplier_payment.Account = ApiClient.GuidToLink<AccountLink>(AccountUID);
            supplier_payment.AmountPaid = Amount;
            supplier_payment.Date = Date;
            supplier_payment.DeliveryStatus = MYOB.AccountRight.SDK.Contracts.Version2.Sale.DocumentAction.Print;
            // With exactly one line, the amount paid always equals the amount applied to the
            // purchase.
            supplier_payment.Lines = new SupplierPaymentLine[] { GetSupplierPaymentLine(purchase_uid) };
            supplier_payment.Memo = Memo;
            supplier_payment.PayFrom = PayFrom.Account;
            supplier_payment.Supplier = ApiClient.GuidToLink<MYOB.AccountRight.SDK.Contracts.Version2.Contact.SupplierLink>(SupplierUID);
            return supplier_payment;
        }

        private SupplierPaymentLine GetSupplierPaymentLine(Guid purchase_uid)
        {
            return new SupplierPaymentLine
            {
                AmountApplied = Amount,
                Purchase = ApiClient.GuidToLink<PurchaseLink>(purchase_uid),
                Type = SupplierPaymentLineType.Bill
            };
        }
    }
}
