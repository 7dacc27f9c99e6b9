/*
 * Holds the field-name vocabulary and the interactive record lookups for sales invoice upload
 * providers that derive from this abstract class. Nested static classes name the invoice layouts
 * and the header, line and payment fields as display strings. Each of the three Browse methods
 * takes a field name. For the few fields that refer to a stored record, it opens a modal search
 * form over the owner window, lets the form query the ApiClient through a callback, and writes the
 * chosen record's UID into the ref value. Any other field name, an unconfirmed dialog or an
 * exception leaves the value unchanged and returns Cancel or Error.
 */
using PriraTor.Connectors.MyobAccountRight.Forms;
using PriraTor.Connectors.MyobAccountRight.Library;
using PriraTor.Connectors.MyobAccountRight.OData;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions.Logic;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using PriraTor.Connectors.Sdk.Client.Documents;
using PriraTor.Connectors.Sdk.Client.Scripting.Common.Upload;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.OAuth;
using MYOB.AccountRight.SDK;
using MYOB.AccountRight.SDK.Contracts;
using MYOB.AccountRight.SDK.Contracts.Version2;
using MYOB.AccountRight.SDK.Contracts.Version2.Contact;
using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;
using MYOB.AccountRight.SDK.Contracts.Version2.Inventory;
using MYOB.AccountRight.SDK.Contracts.Version2.Sale;
using MYOB.AccountRight.SDK.Contracts.Version2.Setting;
using MYOB.AccountRight.SDK.Services;
using System;
using System.Windows.Forms;

namespace PriraTor.Connectors.MyobAccountRight.Shared.Upload
{
    internal abstract class SalesInvoiceUploadProviderBase
    {
        /// <summary>
        /// Invoice layout names. The TimeBilling value contains a space, so comparisons must use
        /// "Time Billing" rather than the member name.
        /// </summary>
        protected static class SalesInvoiceTypes
        {
            public const string Item = "Item";
            public const string Miscellaneous = "Miscellaneous";
            public const string Professional = "Professional";
            public const string Service = "Service";
            public const string TimeBilling = "Time Billing";
            /// <summary>
            /// Builds a new five-element array on each access, in the order Item, Miscellaneous,
            /// Professional, Service, Time Billing, so changing a returned array affects nothing
            /// shared.
            /// </summary>
            public static string[] All => new string[] { Item, Miscellaneous, Professional, Service, TimeBilling };
        }

        /// <summary>
        /// Display names of invoice header fields. Only Category, Customer, Sales Order, Sales
        /// Person and Freight Tax Code have a lookup in BrowseHeaderStaticFieldValue; any other
        /// name makes it return Cancel without showing a form.
        /// </summary>
        protected static class HeaderFieldNames
        {
            public const string InvoiceNumber = "Invoice Number";
            public const string InvoiceDate = "Invoice Date";
            public const string CustomerPurchaseOrderNumber = "Customer Purchase Order Number";
            public const string Customer = "Customer";
            public const string PromisedDate = "Promised Date";
            public const string ShipToAddress = "Ship To Address";
            public const string IsTaxInclusive = "Is Tax Inclusive";
            public const string NetTotal = "Net Total";
            public const string FreightTotal = "Freight Total";
            public const string FreightTaxCode = "Freight Tax Code";
            public const string TaxTotal = "Tax Total";
            public const string GrossTotal = "Gross Total";
            public const string Category = "Category";
            public const string SalesPerson = "Sales Person";
            public const string Comments = "Comments";
            public const string ShippingMethod = "Shipping Method";
            public const string JournalMemo = "Journal Memo";
            public const string ReferralSource = "Referral Source";
            public const string InvoiceDeliveryStatus = "Invoice Delivery Status";
            public const string SalesOrder = "Sales Order";

            /// <summary>
            /// None of these five fields has a lookup in this class.
            /// </summary>
            public const string MonthlyChargeForLatePayment = "Monthly Charge For Late Payment";
            public const string BalanceDueDate = "Balance Due Date";
            public const string DiscountDate = "Discount Date";
            public const string DiscountForEarlyPayment = "Discount For Early Payment";
            public const string PaymentIsDue = "Payment Is Due";
        }

        /// <summary>
        /// Names of per-line fields. Account, Activity, Inventory Item, Job and Tax Code resolve
        /// through BrowseLineItemStaticFieldValue; the numeric, date and text fields have no
        /// lookup.
        /// </summary>
        protected static class LineFieldNames
        {
            public const string Account = "Account";
            public const string Activity = "Activity";
            public const string Date = "Date";
            public const string Description = "Description";
            public const string DiscountPercent = "Discount Percent";
            public const string Hours = "Hours";
            public const string InventoryItem = "Inventory Item";
            public const string Job = "Job";
            public const string Rate = "Rate";
            public const string ShipQuantity = "Ship Quantity";
            public const string TaxCode = "Tax Code";
            public const string Total = "Total";
            public const string UnitPrice = "Unit Price";
            public const string Units = "Units";
        }

        /// <summary>
        /// Account, Date and Total repeat strings from LineFieldNames. They lead to different
        /// behaviour only because payment fields go to BrowsePaymentStaticFieldValue, where Account
        /// is the only lookup.
        /// </summary>
        protected static class PaymentFieldNames
        {
            public const string DepositTo = "Deposit To";
            public const string Account = "Account";
            public const string Date = "Date";
            public const string Method = "Method";
            public const string Total = "Total";
            public const string Memo = "Memo";
        }

        /// <summary>
        /// These are protected so derived providers can share them; nothing in this class reads
        /// them.
        /// </summary>
        protected const string INVOICE_TYPE = "InvoiceType";
        protected const string PAY_INVOICE = "PayInvoice";

        /// <summary>
        /// Opens the search form for a header field. When the user confirms a record, it sets
        /// field_value to that record's UID as text and returns Success. For a field without a
        /// lookup, or when the dialog ends with anything other than OK, field_value keeps its
        /// incoming value and Cancel is returned. Any exception raised while showing the form or
        /// querying is logged and returned as Error.
        /// </summary>
        protected static ActionResult BrowseHeaderStaticFieldValue(IContext context, ApiClient connection, string field_name, ref string field_value)
        {
            try
            {
                // This is an exact, case-sensitive string switch on the HeaderFieldNames
                // constants, so "customer" in lower case falls through to Cancel.
                switch (field_name)
                {
                    case HeaderFieldNames.Category:
                        // The using block disposes the form on every exit, including the early
                        // return on OK and an exception thrown from the query callback.
                        using (CategorySearch_Form f = new CategorySearch_Form())
                        {
                            context.LogDebugMessage(LogLevel.UserVerbose, "Displaying search form for category lookup");
                            Category item = null;
                            // The form calls back with its current query and a refresh flag. Only
                            // the query's Text and that flag reach connection.GetCategories, with
                            // the middle argument fixed at false. The picked record comes back
                            // through the out parameter.
                            var result = f.ShowDialog(context, null, context.OwnerWindow, "Search for Category", (ODataQueryBuilder query, bool refresh) =>
                            {
                                return connection.GetCategories(query.Text, false, refresh);
                            }, false, connection.ServerAllowsToLowerMethod, null, out item);
                            // Only OK is accepted. Cancel, closing the window or any other
                            // DialogResult breaks out of the switch and ends in Cancel.
                            if (DialogResult.OK == result)
                            {
                                // The UID is stored as text, not the name the user saw in the
                                // form.
                                field_value = item.UID.ToString();
                                return ActionResult.Success;
                            }
                        }
                        break;
                    case HeaderFieldNames.Customer:
                        using (ContactSearch_Form f = new ContactSearch_Form())
                        {
                            context.LogDebugMessage(LogLevel.UserVerbose, "Displaying search form for customer lookup");
                            // Customer and Sales Person both use ContactSearch_Form, each with the
                            // record type its query returns: Customer here, Employee further down.
                            Customer item = null;
                            var result = f.ShowDialog(context, null, context.OwnerWindow, "Search for Customer", (ODataQueryBuilder query, bool refresh) =>
                            {
                                return connection.GetCustomers(query.Text, false, refresh);
                            }, false, connection.ServerAllowsToLowerMethod, null, out item);
                            if (DialogResult.OK == result)
                            {
                                field_value = item.UID.ToString();
                                return ActionResult.Success;
                            }
                        }
                        break;
                    case HeaderFieldNames.SalesOrder:
                        using (SaleOrderSearch_Form f = new SaleOrderSearch_Form())
                        {
                            context.LogDebugMessage(LogLevel.UserVerbose, "Displaying search form for sales order lookup");
                            // A sales order is picked as an Order record and, like the others,
                            // stored as its UID text.
                            Order item = null;
                            var result = f.ShowDialog(context, null, context.OwnerWindow, "Search for Sales Order", (ODataQueryBuilder query, bool refresh) =>
                            {
                                return connection.GetSaleOrders(query.Text, false, refresh);
                            }, false, connection.ServerAllowsToLowerMethod, null, out item);
                            if (DialogResult.OK == result)
                            {
                                field_value = item.UID.ToString();
                                return ActionResult.Success;
                            }
                        }
                        break;
                    case HeaderFieldNames.SalesPerson:
                        using (ContactSearch_Form f = new ContactSearch_Form())
                        {
                            context.LogDebugMessage(LogLevel.UserVerbose, "Displaying search form for employee lookup");
                            Employee item = null;
                            var result = f.ShowDialog(context, null, context.OwnerWindow, "Search for Sales Person", (ODataQueryBuilder query, bool refresh) =>
                            {
                                return connection.GetEmployees(query.Text, false, refresh);
                            }, false, connection.ServerAllowsToLowerMethod, null, out item);
                            if (DialogResult.OK == result)
                            {
                                field_value = item.UID.ToString();
                                return ActionResult.Success;
                            }
                        }
                        break;
                    // The freight tax code uses the same tax code search as the line-level Tax
                    // Code field.
                    case HeaderFieldNames.FreightTaxCode:
                        using (TaxCodeSearch_Form f = new TaxCodeSearch_Form())
                        {
                            context.LogDebugMessage(LogLevel.UserVerbose, "Displaying search form for tax code lookup");
                            TaxCode item = null;
                            var result = f.ShowDialog(context, null, context.OwnerWindow, "Search for Tax Code", (ODataQueryBuilder query, bool refresh) =>
                            {
                                return connection.GetTaxCodes(query.Text, false, refresh);
                            }, false, connection.ServerAllowsToLowerMethod, null, out item);
                            if (DialogResult.OK == result)
                            {
                                field_value = item.UID.ToString();
                                return ActionResult.Success;
                            }
                        }
                        break;
                }
                // Reached for a field name with no case, or after a dialog that was not confirmed.
                return ActionResult.Cancel;
            }
            catch (Exception ex)
            {
                // The full exception is logged, and its message is shown to the user prefixed with
                // the method name. Because field_value is assigned only just before returning
                // Success, it is unchanged here.
                context.LogException(LogLevel.Error, ex, false);
                context.LogUserErrorMessage("BrowseHeaderStaticFieldValue Ex: " + ex.Message);
                return ActionResult.Error;
            }
        }

        /// <summary>
        /// Line-level counterpart of the header lookup, with the same result contract. It is keyed
        /// on the bare LineFieldNames strings, so a prefixed name such as "Line[2]: Job" matches no
        /// case and returns Cancel.
        /// </summary>
        protected static ActionResult BrowseLineItemStaticFieldValue(IContext context, ApiClient connection, string field_name, ref string field_value)
        {
            try
            {
                switch (field_name)
                {
                    case LineFieldNames.Activity:
                        using (ActivitySearch_Form f = new ActivitySearch_Form())
                        {
                            context.LogDebugMessage(LogLevel.UserVerbose, "Displaying search form for activity lookup");
                            MYOB.AccountRight.SDK.Contracts.Version2.TimeBilling.Activity item = null;
                            var result = f.ShowDialog(context, null, context.OwnerWindow, "Search for Activity", (ODataQueryBuilder query, bool refresh) =>
                            {
                                return connection.GetActivities(query.Text, false, refresh);
                            }, false, connection.ServerAllowsToLowerMethod, null, out item);
                            if (DialogResult.OK == result)
                            {
                                field_value = item.UID.ToString();
                                return ActionResult.Success;
                            }
                        }
                        break;
                    case LineFieldNames.Account:
                        using (AccountSearch_Form f = new AccountSearch_Form())
                        {
                            context.LogDebugMessage(LogLevel.UserVerbose, "Displaying search form for account lookup");
                            Account item = null;
                            var result = f.ShowDialog(context, null, context.OwnerWindow, "Search for Account", (ODataQueryBuilder query, bool refresh) =>
                            {
                                return connection.GetAccounts(query.Text, false, refresh);
                            }, false, connection.ServerAllowsToLowerMethod, null, out item);
                            if (DialogResult.OK == result)
                            {
                                field_value = item.UID.ToString();
                                return ActionResult.Success;
                            }
                        }
                        break;
                    // Inventory items are picked through ItemSearch_Form and stored by UID, like
                    // every other lookup here.
                    case LineFieldNames.InventoryItem:
                        using (ItemSearch_Form f = new ItemSearch_Form())
                        {
                            context.LogDebugMessage(LogLevel.UserVerbose, "Displaying search form for inventory item lookup");
                            Item item = null;
                            var result = f.ShowDialog(context, null, context.OwnerWindow, "Search for Inventory Item", (ODataQueryBuilder query, bool refresh) =>
                            {
                                return connection.GetItems(query.Text, false, refresh);
                            }, false, connection.ServerAllowsToLowerMethod, null, out item);
                            if (DialogResult.OK == result)
                            {
                                field_value = item.UID.ToString();
                                return ActionResult.Success;
                            }
                        }
                        break;
                    case LineFieldNames.Job:
                        using (JobSearch_Form f = new JobSearch_Form())
                        {
                            context.LogDebugMessage(LogLevel.UserVerbose, "Displaying search form for job lookup");
                            Job item = null;
                            var result = f.ShowDialog(context, null, context.OwnerWindow, "Search for Job", (ODataQueryBuilder query, bool refresh) =>
                            {
                                return connection.GetJobs(query.Text, false, refresh);
                            }, false, connection.ServerAllowsToLowerMethod, null, out item);
                            if (DialogResult.OK == result)
                            {
                                field_value = item.UID.ToString();
                                return ActionResult.Success;
                            }
                        }
                        break;
                    case LineFieldNames.TaxCode:
                        using (TaxCodeSearch_Form f = new TaxCodeSearch_Form())
                        {
                            context.LogDebugMessage(LogLevel.UserVerbose, "Displaying search form for tax code lookup");
                            TaxCode item = null;
                            var result = f.ShowDialog(context, null, context.OwnerWindow, "Search for Tax Code", (ODataQueryBuilder query, bool refresh) =>
                            {
                                return connection.GetTaxCodes(query.Text, false, refresh);
                            }, false, connection.ServerAllowsToLowerMethod, null, out item);
                            if (DialogResult.OK == result)
                            {
                                field_value = item.UID.ToString();
                                return ActionResult.Success;
                            }
                        }
                        break;
                }
                return ActionResult.Cancel;
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex, false);
                context.LogUserErrorMessage("BrowseLineItemStaticFieldValue Ex: " + ex.Message);
                return ActionResult.Error;
            }
        }

        /// <summary>
        /// Payment lookup with the same contract. Account is its only case, so Deposit To, Date,
        /// Method, Total and Memo all return Cancel without a dialog.
        /// </summary>
        protected static ActionResult BrowsePaymentStaticFieldValue(IContext context, ApiClient connection, string field_name, ref string field_value)
        {
            try
            {
                switch (field_name)
                {
                    // Reuses the account search from the line items; the chosen account's UID
                    // becomes the value.
                    case PaymentFieldNames.Account:
                        using (AccountSearch_Form f = new AccountSearch_Form())
                        {
                            context.LogDebugMessage(LogLevel.UserVerbose, "Displaying search form for account lookup");
                            Account item = null;
                            var result = f.ShowDialog(context, null, context.OwnerWindow, "Search for Account", (ODataQueryBuilder query, bool refresh) =>
                            {
                                return connection.GetAccounts(query.Text, false, refresh);
                            }, false, connection.ServerAllowsToLowerMethod, null, out item);
                            if (DialogResult.OK == result)
                            {
                                field_value = item.UID.ToString();
                                return ActionResult.Success;
                            }
                        }
                        break;
                }
                return ActionResult.Cancel;
            }
            catch (Exception ex)
            {
                // The error text names this method, so a failure here can be told apart from the
                // header and line lookups.
                context.LogException(LogLevel.Error, ex, false);
                context.LogUserErrorMessage("BrowsePaymentStaticFieldValue Ex: " + ex.Message);
                return ActionResult.Error;
            }
        }
    }
}
