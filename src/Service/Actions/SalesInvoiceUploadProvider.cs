/*
 * Uploads a sales invoice to an AccountRight company file from mapped upload fields.
 * SettingDefinitions declares the invoice-type list and the pay-invoice checkbox.
 * GetBuiltinUploadFieldsAsync declares the header fields, a repeating "Line Items" set built from
 * the "Line Item" template, and a "Payment" set. UploadDocumentAsync reads values back under those
 * same names: ReadHeaderFields and ReadLineItemsFields build a SalesInvoice, which is uploaded
 * under the chosen layout. The new invoice is then fetched to record its number and UID as
 * document references, and ReadPaymentFields optionally feeds a customer payment. The name strings
 * in the definitions and in the switch statements must stay identical for values to be picked up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PriraTor.Connectors.MyobAccountRight.Library;
using PriraTor.Connectors.MyobAccountRight.Utils;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using PriraTor.Connectors.MyobAccountRight.Shared.Upload;
using MYOB.AccountRight.SDK.Contracts.Version2;
using MYOB.AccountRight.SDK.Contracts.Version2.Sale;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Actions.Upload;

namespace PriraTor.Connectors.MyobAccountRight.Service.Actions
{
    /// <summary>
    /// Registers this class as the "SalesInvoice" upload action. The setting keys INVOICE_TYPE and
    /// PAY_INVOICE are inherited from SalesInvoiceUploadProviderBase.
    /// </summary>
    [ActionDescriptor("SalesInvoice", "Upload Sales Invoice", Description = "Upload a sales invoice.")]
    class SalesInvoiceUploadProvider : SalesInvoiceUploadProviderBase, IUpload
    {
        /// <summary>
        /// Key of the repeating line-item field set. It is used both when the set is defined and
        /// when UploadDocumentAsync looks it up, so the two stay in step.
        /// </summary>
        const string LINE_ITEMS_FIELD_NAME = "Line Items";
        /// <summary>
        /// Template name that each line-item field set is checked against in ReadLineItemsFields.
        /// Field sets built from any other template are skipped.
        /// </summary>
        const string LINE_ITEM_TEMPLATE_NAME = "Line Item";
        /// <summary>
        /// Key of the payment field set, which is read only when the pay-invoice setting is
        /// checked.
        /// </summary>
        const string PAYMENT_FIELD_NAME = "Payment";
        
        /// <summary>
        /// Connector used in UploadDocumentAsync to obtain an authorised ApiClient for each upload.
        /// </summary>
        private readonly Connector _connector;

        public SalesInvoiceUploadProvider(Connector connector)
        {
            _connector = connector;
        }


        /// <summary>
        /// Adds the two upload settings that UploadDocumentAsync reads by key. The invoice type
        /// defaults to "Professional", and its options come from SalesInvoiceTypes.All.
        /// </summary>
        public bool SettingDefinitions(IContext context, ISettings upload_settings)
        {
           
            // The selected value is later matched against exactly five strings ("Item",
            // "Miscellaneous", "Professional", "Service", "Time Billing"). A list entry spelled
            // any other way would not be uploaded.
            upload_settings.AddListSetting(INVOICE_TYPE, "Invoice Type", 
                       "Select the invoice type to upload to the company file.", 
                       "Professional", SalesInvoiceTypes.All);

            // Read in UploadDocumentAsync through its Checked property. When checked, a customer
            // payment is applied after a successful upload.
            upload_settings.AddCheckBoxSetting(PAY_INVOICE, "Pay Bill", 
                               "Check this option to apply a customer payment to the uploaded invoice.", 
                               "true", "false");

            return true;
        }

        /// <summary>
        /// Describes the fields a user can map. The method has no await, so it runs synchronously
        /// and returns a completed task with a Successful result.
        /// </summary>
        public async Task<ActionResult> GetBuiltinUploadFieldsAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings upload_settings, IFieldSetDefinition upload_field_set, CancellationToken cancellation_token)
        {
            upload_field_set.AvailableFieldTypes = UploadFieldTypes.CommonTypes;
            // Arbitrary field names may be entered, but the Read* methods match names in a switch,
            // so any name outside the declared ones is silently ignored.
            upload_field_set.AllowArbitraryFieldNameEntry = true;
            
            upload_field_set.AddField("Invoice Number", "", false, 
                UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);
            
            // One of the header fields marked as requiring a value. The others are Customer, Is
            // Tax Inclusive and Gross Total.
            upload_field_set.AddField("Invoice Date", "", false, 
                UploadFieldTypes.DateTypes, "Date", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.Yes);
            
            upload_field_set.AddField("Customer Purchase Order Number", "", false,
                UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);
            
            // The value is parsed straight into a GUID by ReadHeaderFields. The pay-invoice path
            // parses it again to identify the paying customer.
            upload_field_set.AddField("Customer", "", false,
                UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.Yes);
            
            upload_field_set.AddField("Promised Date", "", false, 
                UploadFieldTypes.DateTypes, "Date", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);
            
            upload_field_set.AddField("Ship To Address", "", false, 
                UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);

            // ReadHeaderFields parses this string into the TermsPaymentType enum through
            // EnumUtil.GetValue, so it must hold a name that enum recognises.
            upload_field_set.AddField("Payment Is Due", "", false, 
                UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);

            // Declared as a string, but ReadHeaderFields converts it with ConvertToInteger into
            // Terms.DiscountDate. Balance Due Date below is handled the same way.
            upload_field_set.AddField("Discount Date", "", false,
                UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);
            
            upload_field_set.AddField("Balance Due Date", "", false, 
                UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);

            // Read as a decimal and cast to double, because the Terms property takes a double.
            // Monthly Charge For Late Payment is treated the same way.
            upload_field_set.AddField("Discount For Early Payment", "", false, 
                UploadFieldTypes.DecimalTypes, "Decimal", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);

            upload_field_set.AddField("Monthly Charge For Late Payment", "", false, 
                UploadFieldTypes.DecimalTypes, "Decimal", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);
            
            // The only field with a default value, "Y". ReadHeaderFields passes it to
            // ConvertToBoolean for IsTaxInclusive.
            upload_field_set.AddField("Is Tax Inclusive", "Y", false,
                UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.Yes);
           
            upload_field_set.AddField("Net Total", "", false,
                UploadFieldTypes.CurrencyTypes, "Currency", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);
            
            upload_field_set.AddField("Freight Total", "", false, 
                UploadFieldTypes.CurrencyTypes, "Currency", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);
            
            // Resolved to a tax code UID through UploadHelper, which calls the connection. The
            // value is not parsed directly.
            upload_field_set.AddField("Freight Tax Code", "", false, 
                UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);
           
            upload_field_set.AddField("Tax Total", "", false,
                UploadFieldTypes.CurrencyTypes, "Currency", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);

            upload_field_set.AddField("Gross Total", "", false,
                UploadFieldTypes.CurrencyTypes, "Currency", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.Yes);

            // Category and Sales Person are parsed straight into GUIDs by ReadHeaderFields, with
            // no lookup through the connection.
            upload_field_set.AddField("Category", "", false,
                UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);

            upload_field_set.AddField("Sales Person", "", false, 
                UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);

            upload_field_set.AddField("Comments", "", false,
                UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);

            upload_field_set.AddField("Shipping Method", "", false,
                UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);

            upload_field_set.AddField("Journal Memo", "", false,
                UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);

            upload_field_set.AddField("Referral Source", "", false,
                UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);

            // Parsed into the DocumentAction enum by EnumUtil.GetValue.
            upload_field_set.AddField("Invoice Delivery Status", "", false,
                UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);

            // Resolved to a sales order UID through UploadHelper and the live connection.
            upload_field_set.AddField("Sales Order", "", false,
                UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);

            // Repeating container. Individual line items are added as child field sets based on
            // the template defined below.
            var line_items = upload_field_set.AddFieldSet(LINE_ITEMS_FIELD_NAME, UploadFieldTypes.CommonTypes,
                true, ValueRequiredTypes.No);
            // Every child of the line-item set that should be read must come from this template.
            // ReadLineItemsFields compares TemplateName with LINE_ITEM_TEMPLATE_NAME.
            var line_item_template = line_items.Templates.AddFieldSet(
                LINE_ITEM_TEMPLATE_NAME, UploadFieldTypes.CommonTypes, false, ValueRequiredTypes.No);

            // Account, Activity, Job, Inventory Item and Tax Code are each resolved to UIDs
            // through UploadHelper lookups on the connection. They are not parsed as GUIDs.
            line_item_template.AddField("Account", "", false, 
                UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);
            
            line_item_template.AddField("Activity", "", false,
                UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);
            
            line_item_template.AddField("Date", "", false,
                UploadFieldTypes.DateTypes, "Date", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);
            
            line_item_template.AddField("Description", "", false, 
                UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);
            
            line_item_template.AddField("Discount Percent", "", false, 
                UploadFieldTypes.DecimalTypes, "Decimal", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);
            
            line_item_template.AddField("Job", "", false, 
                UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);
            
            // Declared as decimals, but Hours, Rate, Units and Unit Price are all converted with
            // ConvertToCurrency in ReadLineItemsFields.
            line_item_template.AddField("Hours", "", false, 
                UploadFieldTypes.DecimalTypes, "Decimal", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);
            
            line_item_template.AddField("Inventory Item", "", false,
                UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);
            
            line_item_template.AddField("Rate", "", false, 
                UploadFieldTypes.DecimalTypes, "Decimal", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);
            
            line_item_template.AddField("Ship Quantity", "", false, 
                UploadFieldTypes.DecimalTypes, "Decimal", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);
            
            // Tax Code and Total are the only line-item fields marked as requiring a value.
            line_item_template.AddField("Tax Code", "", false, 
                UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.Yes);

            line_item_template.AddField("Total", "", false,
                UploadFieldTypes.CurrencyTypes, "Currency", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.Yes);
           
            line_item_template.AddField("Unit Price", "", false, 
                UploadFieldTypes.CurrencyTypes, "Currency", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);

            line_item_template.AddField("Units", "", false, 
                UploadFieldTypes.DecimalTypes, "Decimal", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);


            // Payment details are consulted only when the pay-invoice setting is checked. The
            // customer itself comes from the header Customer field, not from this set.
            var payment_set = upload_field_set.AddFieldSet(
                PAYMENT_FIELD_NAME, UploadFieldTypes.CommonTypes, true, ValueRequiredTypes.No);

            // Account, Date and Total are marked Conditional, which fits their use only when a
            // payment is applied. Unlike the line-item Account, this Account is parsed directly
            // into a GUID.
            payment_set.AddField("Account", "", false, UploadFieldTypes.StringTypes, 
                "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.Conditional);
            
            payment_set.AddField("Date", "", false, UploadFieldTypes.DateTypes, 
                "Date", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.Conditional);
            
            payment_set.AddField("Total", "", false, UploadFieldTypes.DecimalTypes, 
                "Decimal", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.Conditional);
            
            payment_set.AddField("Method", "", false, UploadFieldTypes.StringTypes, 
                "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);
            
            payment_set.AddField("Memo", "", false, UploadFieldTypes.StringTypes,
                "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.No);
            

            return new ActionResult(StatusCodes.Successful);
        }

        /// <summary>
        /// No custom fields are offered. The method simply returns Successful.
        /// </summary>
        public async Task<ActionResult> GetCustomUploadFieldsAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields, CancellationToken cancellation_token)
        {
            return new ActionResult(StatusCodes.Successful);
        }

        /// <summary>
        /// Main upload path. It obtains a client, builds the invoice from header and line-item
        /// fields, and uploads it under the layout chosen in settings. It then fetches the created
        /// invoice to record its number and UID, and optionally applies a payment. Each failure
        /// returns an Error result rather than throwing.
        /// </summary>
        public async Task<ActionResult> UploadDocumentAsync(IContext context, ISettings connection_settings,
            ClientAuthorisation client_authorisation, ISettings upload_settings, IFieldSet upload_field_set,
            string document_path, string index_file_path, IDocumentReferenceCollection document_references,
            CancellationToken cancellation_token)
        {
            // Any exception in the steps below, including parse failures inside the Read* helpers,
            // is logged and converted to an Error result.
            try
            {
                // On success this supplies the ApiClient used for every later call. On failure,
                // message and interactive describe why and whether the user must authorise
                // interactively.
                var status = _connector.GetOrCreateClient(context, connection_settings,
                    client_authorisation, out var connection, out var interactive, out var message);

                if (status != StatusCodes.Success)
                {
                    // Passes the interactive flag through so the caller can prompt for
                    // authorisation instead of treating this as a plain error.
                    return new ActionResult(status, message)
                    { InteractiveAuthorisationRequired = interactive };
                }

                // Header fields come first, giving a SalesInvoice whose Items list the line items
                // are appended to.
                var invoice = ReadHeaderFields(context, connection, upload_field_set.BuiltinFields);

                // Whether to read line items is decided on BuiltinFieldSets, while the items are
                // read from FieldSets. Both are indexed by the same "Line Items" name.
                if (!upload_field_set.BuiltinFieldSets[LINE_ITEMS_FIELD_NAME].IsIgnored)
                {
                    var invoice_lines = ReadLineItemsFields(context, connection,
                        upload_field_set.FieldSets[LINE_ITEMS_FIELD_NAME]);

                    invoice.Items.AddRange(invoice_lines);
                }

                // Raw setting value, compared below against literal strings to choose the
                // InvoiceLayoutType.
                var invoice_type = upload_settings[INVOICE_TYPE].Value;

                context.LogDebugMessage(LogLevel.Debug, "Upload Bill Type = " + invoice_type);

                // Starts at Guid.Empty and false. A setting value that matches none of the cases
                // leaves success false, so the method returns an Error.
                var invoice_uid = Guid.Empty;
                var success = false;

                switch (invoice_type)
                {
                    // Each case sends the same invoice and differs only in layout type. All return
                    // the new invoice's UID and an error message through out parameters.
                    case "Item":
                        success = connection.UploadSalesInvoice(InvoiceLayoutType.Item, invoice, out invoice_uid, 
                            out message);
                        break;
                    case "Miscellaneous":
                        success = connection.UploadSalesInvoice(InvoiceLayoutType.Miscellaneous, invoice, 
                            out invoice_uid, out message);
                        break;
                    case "Professional":
                        success = connection.UploadSalesInvoice(InvoiceLayoutType.Professional, invoice, 
                            out invoice_uid, out message);
                        break;
                    case "Service":
                        success = connection.UploadSalesInvoice(InvoiceLayoutType.Service, invoice, 
                            out invoice_uid, out message);
                        break;
                    case "Time Billing":
                        success = connection.UploadSalesInvoice(InvoiceLayoutType.TimeBilling, invoice, 
                            out invoice_uid, out message);
                        break;
                }

                // Stops before any lookup, reference or payment, so nothing is recorded for a
                // failed upload.
                if (!success)
                {
                    return new ActionResult(StatusCodes.Error, message);
                }

                context.LogDebugMessage(LogLevel.Debug, "Attempting to get bill purchase number");

                // Reloads the invoice by its new UID to read back its number. The number may have
                // been generated by the company file when Invoice Number was left empty.
                var new_inv = connection.GetInvoiceByUid(invoice_uid, out message);

                // A null result ends the upload with an Error even though the invoice was already
                // created.
                if (new_inv == null)
                {
                    return new ActionResult(StatusCodes.Error, message);
                }

                context.LogDebugMessage(LogLevel.Debug, "Invoice number = " + new_inv.Number);

                // The invoice number is stored as a user-defined reference, using the same value
                // for all three value arguments.
                document_references.Add("InvoiceNumber", "Invoice Number", new_inv.Number, new_inv.Number, new_inv.Number, DocumentReferenceTypes.UserDefined);
                // The UID is stored as a connector reference in its string form.
                document_references.Add("InvoiceUid", "Invoice UID", invoice_uid.ToString(), invoice_uid.ToString(), invoice_uid.ToString(), DocumentReferenceTypes.Connector);

                // The payment step runs only after the invoice exists and both references have
                // been added. Those references stay in place whatever the payment outcome.
                var pay_invoice = upload_settings[PAY_INVOICE].Checked;

                if (pay_invoice)
                {
                    var cust_uid_field = upload_field_set.BuiltinFields["Customer"];

                    // Rechecks the header Customer value here, because the payment needs a
                    // customer UID independent of what ReadHeaderFields did.
                    if (string.IsNullOrEmpty(cust_uid_field.Value))
                    {
                        context.LogDebugMessage(LogLevel.Warn, "Customer UID is required to pay bill");
                        return new ActionResult(StatusCodes.Error, "Customer UID is required to pay bill");
                    }

                    // Parses the same string that ReadHeaderFields already turned into
                    // invoice.CustomerUID, so both sides use the same customer.
                    var customer_uid = StringConverter.ConvertToGuid(cust_uid_field.Value);

                    context.LogDebugMessage(LogLevel.Debug, "Extracting payment field values from upload fields");

                    // Builds the payment from the Payment set's fields, with the customer UID
                    // fixed in advance.
                    var payment_fields = ReadPaymentFields(context, upload_field_set.FieldSets[PAYMENT_FIELD_NAME].Fields, customer_uid);

                    // A failure here still leaves the invoice uploaded. The error message says so
                    // explicitly, so the caller can tell a payment failure from an upload failure.
                    if (!connection.PayCustomerInvoice(payment_fields, invoice_uid, out message))
                    {
                        return new ActionResult(StatusCodes.Error, "Invoice uploaded okay, but payment failed with error: " + message);
                    }
                }

                return new ActionResult(StatusCodes.Successful);
            }
            catch (Exception ex)
            {
                // Logs the full exception, then returns only its message with a method-name
                // prefix.
                context.LogException(LogLevel.Error, ex);
                return new ActionResult(StatusCodes.Error, "UploadDocumentAsync Ex: " + ex.Message);
            }
        }

        /// <summary>
        /// Creates a new SalesInvoice and assigns each non-empty field to its matching property by
        /// name. Fields with null or empty values, and names not listed, leave the invoice's
        /// initial values untouched. Lookup cases call the connection, so they can throw or return
        /// whatever UploadHelper produces for unknown values.
        /// </summary>
        private static SalesInvoice ReadHeaderFields(IContext context, ApiClient connection, IEnumerable<ITargetField> upload_fields)
        {
            var invoice = new SalesInvoice();

            foreach (var upload_field in upload_fields)
            {
                // Empty values are skipped, so optional fields left blank never reach the
                // converters.
                if (!string.IsNullOrEmpty(upload_field.Value))
                {
                    // Logs each mapped value at debug level before it is converted.
                    context.LogDebugMessage(LogLevel.Debug, "Setting '" + upload_field.Name + "' = '" + upload_field.Value + "'");

                    switch (upload_field.Name)
                    {
                        case "Customer Purchase Order Number":
                            invoice.CustomerPurchaseOrderNumber = upload_field.Value;
                            break;
                        case "Customer":
                            invoice.CustomerUID = StringConverter.ConvertToGuid(upload_field.Value);
                            break;
                        case "Category":
                            invoice.CategoryUID = StringConverter.ConvertToGuid(upload_field.Value);
                            break;
                        case "Invoice Number":
                            invoice.InvoiceNumber = upload_field.Value;
                            break;
                        case "Invoice Date":
                            invoice.Date = StringConverter.ConvertToDate(upload_field.Value);
                            break;
                        case "Promised Date":
                            invoice.PromisedDate = StringConverter.ConvertToDate(upload_field.Value);
                            break;
                        case "Sales Order":
                            // The Sales Order, Freight Tax Code and (in line items) Job, Activity,
                            // Account and Item lookups are the only steps here that call the
                            // company file while reading fields.
                            invoice.SalesOrderUID = UploadHelper.GetSalesOrderUidFromFieldValue(context, connection, upload_field.Value);
                            break;
                        case "Sales Person":
                            invoice.SalesPersonUID = StringConverter.ConvertToGuid(upload_field.Value);
                            break;
                        case "Comments":
                            invoice.Comment = upload_field.Value;
                            break;
                        case "Journal Memo":
                            invoice.JournalMemo = upload_field.Value;
                            break;
                        case "Net Total":
                            invoice.NetTotal = StringConverter.ConvertToCurrency(upload_field.Value);
                            break;
                        case "Tax Total":
                            invoice.TaxTotal = StringConverter.ConvertToCurrency(upload_field.Value);
                            break;
                        case "Gross Total":
                            invoice.GrossTotal = StringConverter.ConvertToCurrency(upload_field.Value);
                            break;
                        case "Is Tax Inclusive":
                            invoice.IsTaxInclusive = StringConverter.ConvertToBoolean(upload_field.Value);
                            break;
                        case "Freight Total":
                            invoice.FreightTotal = StringConverter.ConvertToCurrency(upload_field.Value);
                            break;
                        case "Freight Tax Code":
                            invoice.FreightTaxCodeUID = UploadHelper.GetTaxCodeUidFromFieldValue(context, connection, upload_field.Value);
                            break;
                        case "Ship To Address":
                            invoice.ShipToAddress = upload_field.Value;
                            break;
                        case "Shipping Method":
                            invoice.ShippingMethod = upload_field.Value;
                            break;
                        case "Referral Source":
                            invoice.ReferralSource = upload_field.Value;
                            break;
                        case "Invoice Delivery Status":
                            invoice.InvoiceDeliveryStatus = EnumUtil.GetValue<DocumentAction>(upload_field.Value);
                            break;
                        case "Monthly Charge For Late Payment":
                            // These Terms assignments write into the invoice's nested Terms object
                            // rather than onto the invoice itself.
                            invoice.Terms.MonthlyChargeForLatePayment = (double)StringConverter.ConvertToDecimal(upload_field.Value);
                            break;
                        case "Balance Due Date":
                            invoice.Terms.BalanceDueDate = StringConverter.ConvertToInteger(upload_field.Value);
                            break;
                        case "Discount Date":
                            invoice.Terms.DiscountDate = StringConverter.ConvertToInteger(upload_field.Value);
                            break;
                        case "Discount For Early Payment":
                            invoice.Terms.DiscountForEarlyPayment = (double)StringConverter.ConvertToDecimal(upload_field.Value);
                            break;
                        case "Payment Is Due":
                            invoice.Terms.PaymentIsDue = EnumUtil.GetValue<TermsPaymentType>(upload_field.Value);
                            break;
                    }
                }
            }

            return invoice;
        }

        /// <summary>
        /// Turns each child of the Line Items set into a SalesLineItem, after sorting the children
        /// by name with NaturalComparer. Ignored children and children built from another template
        /// are skipped with a log message. A matching child whose fields are all empty still adds
        /// an item with its initial values.
        /// </summary>
        private static IEnumerable<SalesLineItem> ReadLineItemsFields(IContext context, ApiClient connection, IFieldSet line_items_set)
        {
            context.LogDebugMessage(LogLevel.Debug, "Reading line items");

            // The sort fixes the order of lines on the invoice by field-set name, using
            // NaturalComparer, rather than by the collection's own order.
            var ordered_line_items = line_items_set.FieldSets.OrderBy(field => field.Name, new NaturalComparer());
                
            var result = new List<SalesLineItem>();

            foreach (var field_set in ordered_line_items)
            {
                // Ignored children are dropped before the template check, so they produce neither
                // a line nor a warning.
                if (field_set.IsIgnored)
                {
                    context.LogDebugMessage(LogLevel.Debug,
                        "Skipping '" + field_set.Name + "', field set is ignored");
                    continue;
                }

                // Only children based on the "Line Item" template are read. Others fall through to
                // the warning below.
                if (field_set.Definition.TemplateName == LINE_ITEM_TEMPLATE_NAME)
                {
                    context.LogDebugMessage(LogLevel.Debug, "Reading line item '" + field_set.Name + "'");

                    var item = new SalesLineItem();

                    foreach (var upload_field in field_set.Fields)
                    {
                        // As with the header, blank values are skipped, so a line keeps its
                        // initial value for any field left empty.
                        if (!string.IsNullOrEmpty(upload_field.Value))
                        {
                            context.LogDebugMessage(LogLevel.Debug,
                                "Setting '" + upload_field.Name + "' = '" + upload_field.Value + "'");

                            switch (upload_field.Name)
                            {
                                case "Description":
                                    item.Description = upload_field.Value;
                                    break;
                                case "Job":
                                    item.JobUID = UploadHelper.GetJobUidFromFieldValue(context, connection, upload_field.Value);
                                    break;
                                case "Tax Code":
                                    item.TaxCodeUID = UploadHelper.GetTaxCodeUidFromFieldValue(context, connection, upload_field.Value);
                                    break;
                                case "Activity":
                                    item.ActivityUID = UploadHelper.GetActivityUidFromFieldValue(context, connection, upload_field.Value);
                                    break;
                                case "Total":
                                    item.Total = StringConverter.ConvertToCurrency(upload_field.Value);
                                    break;
                                case "Account":
                                    item.AccountUID = UploadHelper.GetAccountUidFromFieldValue(context, connection, upload_field.Value);
                                    break;
                                case "Date":
                                    item.Date = StringConverter.ConvertToDate(upload_field.Value);
                                    break;
                                case "Ship Quantity":
                                    item.ShipQuantity = StringConverter.ConvertToDecimal(upload_field.Value);
                                    break;
                                case "Discount Percent":
                                    item.DiscountPercent = StringConverter.ConvertToDecimal(upload_field.Value);
                                    break;
                                case "Inventory Item":
                                    item.ItemUID = UploadHelper.GetItemUidFromFieldValue(context, connection, upload_field.Value);
                                    break;
                                case "Units":
                                    item.Units = StringConverter.ConvertToCurrency(upload_field.Value);
                                    break;
                                case "Unit Price":
                                    item.UnitPrice = StringConverter.ConvertToCurrency(upload_field.Value);
                                    break;
                                case "Hours":
                                    item.Hours = StringConverter.ConvertToCurrency(upload_field.Value);
                                    break;
                                case "Rate":
                                    item.Rate = StringConverter.ConvertToCurrency(upload_field.Value);
                                    break;
                            }
                        }
                    }

                    // Added even if no field matched, so an empty template instance still
                    // contributes a line.
                    result.Add(item);
                }

                else
                {
                    // Logged as a warning rather than treated as an error. The upload continues
                    // without this field set.
                    context.LogDebugMessage(LogLevel.Warn,
                        "Skipping '" + field_set.Name + "', field set must derive from template 'Line Item'");
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the payment fields with the customer fixed from the caller, then overlays
        /// Account, Date, Method, Memo and Total from any non-empty values. Unknown names are
        /// ignored.
        /// </summary>
        private static CustomerPaymentFields ReadPaymentFields(IContext context, IEnumerable<ITargetField> upload_fields, Guid customer_uid)
        {
            var payment = new CustomerPaymentFields
            {
                CustomerUID = customer_uid
            };

            foreach (var upload_field in upload_fields)
            {
                if (!string.IsNullOrEmpty(upload_field.Value))
                {
                    context.LogDebugMessage(LogLevel.Debug, "Setting '" + upload_field.Name + "' = '" + upload_field.Value + "'");

                    switch (upload_field.Name)
                    {
                        case "Account":
                            // Parsed directly as a GUID, unlike the line-item Account, which goes
                            // through UploadHelper.
                            payment.AccountUID = StringConverter.ConvertToGuid(upload_field.Value);
                            break;
                        case "Date":
                            payment.Date = StringConverter.ConvertToDate(upload_field.Value);
                            break;
                        case "Method":
                            payment.PaymentMethod = upload_field.Value;
                            break;
                        case "Memo":
                            payment.Memo = upload_field.Value;
                            break;
                        case "Total":
                            // Total is declared as a decimal field but is converted with
                            // ConvertToCurrency into Amount.
                            payment.Amount = StringConverter.ConvertToCurrency(upload_field.Value);
                            break;
                    }
                }
            }

            return payment;
        }
    }
}
