/*
 * Holds the inputs for recording a customer payment and turns them into a CustomerPayment that
 * settles exactly one invoice. AsCustomerPayment copies the scalar fields, converts the account
 * and customer GUIDs into links through ApiClient.GuidToLink, and attaches the single line built
 * by GetCustomerPaymentLine, so the whole Amount is both the amount received and the amount
 * applied to that invoice.
 */
using System;
using MYOB.AccountRight.SDK.Contracts.Version2.Contact;
using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;
using MYOB.AccountRight.SDK.Contracts.Version2.Sale;

namespace PriraTor.Connectors.MyobAccountRight.Library
{
    public class CustomerPaymentFields
    {
        public DepositTo DepositTo { get; set; }
        public Guid AccountUID { get; set; }
        public Guid CustomerUID { get; set; }
        public DateTime Date { get; set; }
        public decimal Amount { get; set; }
        public string PaymentMethod { get; set; }
        public string Memo { get; set; }

        public CustomerPayment AsCustomerPayment(Guid invoice_uid)
        {
            var customer_payment = new CustomerPayment();
            // A fresh UID is generated on every call, so two calls with the same fields produce
            // two distinct payments.
            customer_payment.UID = Guid.NewGuid();
            customer_payment.DepositTo = DepositTo;
            customer_payment.Account = ApiClient.GuidToLink<AccountLink>(AccountUID);
            customer_payment.Customer = ApiClient.GuidToLink<CustomerLink>(CustomerUID);
            customer_payment.Date = Date;
            customer_payment.AmountReceived = Amount;
            customer_payment.PaymentMethod = PaymentMethod;
            customer_payment.Invoices = new CustomerPaymentLine[] { GetCustomerPaymentLine(invoice_uid) };
            customer_payment.Memo = Memo;
            return customer_payment;
        }

        private CustomerPaymentLine GetCustomerPaymentLine(Guid invoice_uid)
        {
            // The line applies the full Amount, so a 150.00 payment puts 150.00 against the
            // invoice, and the invoice's UID becomes the line's UID.
            return new CustomerPaymentLine
            {
                AmountApplied = Amount,
                UID = invoice_uid,
                Type = CustomerPaymentLineType.Invoice
            };
        }
    }
}
