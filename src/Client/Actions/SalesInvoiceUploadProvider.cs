/*
 * Turns a captured document's field values into a sales invoice in an MYOB AccountRight company
 * file, and can then record a customer payment against it. The provider declares two upload
 * settings and a fixed field layout: header fields, a "Line Items" multi-line set whose entries
 * are built from a "Line Item" template, and a "Payment" set. UploadDocument reads the header
 * fields into a SalesInvoice and appends line items taken in name order. It picks the invoice
 * layout from the Invoice Type setting, uploads, then reads the invoice back by its UID to record
 * its number and UID as document references. If Pay Bill is checked, the payment fields and the
 * Customer UID are sent against the new invoice. Each public entry point first gets an ApiClient
 * from the shared connector and turns any exception into a Failed result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PriraTor.Connectors.MyobAccountRight.Library;
using PriraTor.Connectors.MyobAccountRight.Shared.Upload;
using PriraTor.Connectors.MyobAccountRight.Utils;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using MYOB.AccountRight.SDK.Contracts.Version2;
using MYOB.AccountRight.SDK.Contracts.Version2.Sale;

namespace PriraTor.Connectors.MyobAccountRight.Client.Actions
{
    /// <summary>
    /// INVOICE_TYPE and PAY_INVOICE, used below as setting keys, are not declared in this class, so
    /// they resolve through the inherited types.
    /// </summary>
    [ActionDescriptor("SalesInvoice", "Sales Invoice")]
    class SalesInvoiceUploadProvider : SalesInvoiceUploadProviderBase, IUploadDocument
    {
        /// <summary>
        /// Used both to define the set and to look it up by name in UploadDocument, so the
        /// definition and every lookup see the same string.
        /// </summary>
        private const string LINE_ITEMS_FIELD_NAME = "Line Items";
        /// <summary>
        /// Line item sets are recognised by their definition's TemplateName matching this string,
        /// not by their own set names. That is how BrowseStaticFieldValue and ReadLineItemsFields
        /// tell them apart from other sets.
        /// </summary>
        private const string LINE_ITEM_TEMPLATE_NAME = "Line Item";
        /// <summary>
        /// BrowseStaticFieldValue matches this name only for a set that sits directly under the
        /// root.
        /// </summary>
        private const string PAYMENT_FIELD_NAME = "Payment";

        /// <summary>
        /// Every browse and upload call asks this connector for an ApiClient before doing any work.
        /// </summary>
        private readonly Connector _connector;

        /// <summary>
        /// The connector is stored as given and later dereferenced without a null check, so callers
        /// must pass a real instance.
        /// </summary>
        public SalesInvoiceUploadProvider(Connector connector)
        {
            _connector = connector;
        }

        /// <summary>
        /// UploadDocument's switch matches the Invoice Type value against five exact labels. A list
        /// entry that matches none of them means no upload is attempted and the action fails.
        /// "Professional" is the default selection.
        /// </summary>
        public bool SettingDefinitions(IContext context, ISettings upload_settings)
        {
            upload_settings.AddListSetting(INVOICE_TYPE, "Invoice Type",
                "Select the invoice type to upload to the company file.", ConnectorEditModes.SystemAndUser,
                "Professional", SalesInvoiceTypes.All, "", "");
            // UploadDocument reads this checkbox through its Checked property to decide whether a
            // payment follows the invoice.
            upload_settings.AddCheckBoxSetting(PAY_INVOICE, "Pay Bill",
                "Check this option to apply a customer payment to the uploaded invoice.", "true", "false");

            // Returns true unconditionally; no condition here can fail the setting definitions.
            return true;
        }

        public ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings,
            ISettings upload_settings, IFieldSetDefinition upload_field_set)
        {
            // Every field name below must match a case label in ReadHeaderFields exactly, because
            // that switch is the only place values are copied into the invoice.
            upload_field_set.AvailableFieldTypes = UploadFieldTypes.CommonTypes;

            // Arbitrary names can be entered, but ReadHeaderFields has no case for them, so their
            // values are read and then dropped.
            upload_field_set.AllowArbitraryFieldNameEntry = true;

            // Invoice Number is optional here. When it is empty, ReadHeaderFields leaves
            // InvoiceNumber unset, and the number actually assigned is read back after the upload.
            upload_field_set.AddField("Invoice Number", "", false,
                UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.None, false);
            // Invoice Date, Customer, Is Tax Inclusive and Gross Total are the header fields
            // marked CreateOnly.
            upload_field_set.AddField("Invoice Date", "", false,
                UploadFieldTypes.DateTypes, UploadFieldTypes.Date, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.CreateOnly, false);
            upload_field_set.AddField("Customer Purchase Order Number", "", false,
                UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.None, false);
            // Customer is converted straight to a Guid in ReadHeaderFields, and the same value is
            // required again when paying, so it must hold GUID text rather than a name.
            upload_field_set.AddField("Customer", "", false,
                UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.CreateOnly, true);
            upload_field_set.AddField("Promised Date", "", false,
                UploadFieldTypes.DateTypes, UploadFieldTypes.Date, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.None, false);
            upload_field_set.AddField("Ship To Address", "", false,
                UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.None, false);
            // Payment Is Due is parsed with GetValue<TermsPaymentType>, so its text has to name a
            // member of that enum.
            upload_field_set.AddField("Payment Is Due", "", false,
                UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.None, true);
            // Discount Date and Balance Due Date are declared as strings but converted with
            // ConvertToInteger into the invoice terms.
            upload_field_set.AddField("Discount Date", "", false,
                UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.None, false);
            upload_field_set.AddField("Balance Due Date", "", false,
                UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.None, false);
            // Both decimal term fields are converted to decimal and then cast to double, because
            // the invoice terms hold doubles.
            upload_field_set.AddField("Discount For Early Payment", "", false,
                UploadFieldTypes.DecimalTypes, UploadFieldTypes.Decimal, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.None, false);
            upload_field_set.AddField("Monthly Charge For Late Payment", "", false,
                UploadFieldTypes.DecimalTypes, UploadFieldTypes.Decimal, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.None, false);
            // Unless the user changes it, the default "Y" is what ConvertToBoolean receives for
            // IsTaxInclusive.
            upload_field_set.AddField("Is Tax Inclusive", "Y", false,
                UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.CreateOnly, false);
            upload_field_set.AddField("Net Total", "", false,
                UploadFieldTypes.CurrencyTypes, UploadFieldTypes.Currency, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.None, false);
            upload_field_set.AddField("Freight Total", "", false,
                UploadFieldTypes.CurrencyTypes, UploadFieldTypes.Currency, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.None, false);
            // Freight Tax Code is resolved through UploadHelper.GetTaxCodeUidFromFieldValue with
            // the live connection, not parsed directly.
            upload_field_set.AddField("Freight Tax Code", "", false,
                UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.None, true);
            upload_field_set.AddField("Tax Total", "", false,
                UploadFieldTypes.CurrencyTypes, UploadFieldTypes.Currency, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.None, false);
            upload_field_set.AddField("Gross Total", "", false,
                UploadFieldTypes.CurrencyTypes, UploadFieldTypes.Currency, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.CreateOnly, false);
            // Category and Sales Person go straight through ConvertToGuid, so they must already
            // hold GUID text.
            upload_field_set.AddField("Category", "", false,
                UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.None, true);
            upload_field_set.AddField("Sales Person", "", false,
                UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.None, true);
            upload_field_set.AddField("Comments", "", false,
                UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.None, false);
            upload_field_set.AddField("Shipping Method", "", false,
                UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.None, true);
            upload_field_set.AddField("Journal Memo", "", false,
                UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.None, false);
            upload_field_set.AddField("Referral Source", "", false,
                UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.None, false);
            // Invoice Delivery Status is parsed with GetValue<DocumentAction>.
            upload_field_set.AddField("Invoice Delivery Status", "", false,
                UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.None, false);
            // Sales Order is resolved through UploadHelper.GetSalesOrderUidFromFieldValue with the
            // live connection.
            upload_field_set.AddField("Sales Order", "", false,
                UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.None, false);

            // define the Line Items multi-line field and its templated fields
            var line_items_set_definition = upload_field_set.AddFieldSet(
                LINE_ITEMS_FIELD_NAME, UploadFieldTypes.CommonTypes, true, ValueRequiredTypes.None);
            // Line item sets are created from the templates held here. Each one is checked later
            // by its TemplateName, not by its position under Line Items.
            var line_items_templates = line_items_set_definition.Templates;
            var line_item_template = line_items_templates.AddFieldSet(
                LINE_ITEM_TEMPLATE_NAME, UploadFieldTypes.CommonTypes, false, ValueRequiredTypes.None);
            // Account, Activity, Job, Inventory Item and Tax Code are each resolved through an
            // UploadHelper lookup in ReadLineItemsFields, so they may cost a call on the
            // connection per line.
            line_item_template.AddField("Account", "", false,
                UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255,
                ValueRequiredTypes.None, true);
            line_item_template.AddField("Activity", "", false,
                UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255,
                ValueRequiredTypes.None, true);
            line_item_template.AddField("Date", "", false,
                UploadFieldTypes.DateTypes, UploadFieldTypes.Date, 0, UploadFieldTypes.STRING_MAX_LENGTH_255,
                ValueRequiredTypes.None, false);
            line_item_template.AddField("Description", "", false,
                UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255,
                ValueRequiredTypes.None, false);
            line_item_template.AddField("Discount Percent", "", false,
                UploadFieldTypes.DecimalTypes, UploadFieldTypes.Decimal, 0, UploadFieldTypes.STRING_MAX_LENGTH_255,
                ValueRequiredTypes.None, false);
            line_item_template.AddField("Job", "", false,
                UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255,
                ValueRequiredTypes.None, true);
            line_item_template.AddField("Hours", "", false,
                UploadFieldTypes.DecimalTypes, UploadFieldTypes.Decimal, 0, UploadFieldTypes.STRING_MAX_LENGTH_255,
                ValueRequiredTypes.None, false);
            line_item_template.AddField("Inventory Item", "", false,
                UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255,
                ValueRequiredTypes.None, true);
            line_item_template.AddField("Rate", "", false,
                UploadFieldTypes.DecimalTypes, UploadFieldTypes.Decimal, 0, UploadFieldTypes.STRING_MAX_LENGTH_255,
                ValueRequiredTypes.None, false);
            line_item_template.AddField("Ship Quantity", "", false,
                UploadFieldTypes.DecimalTypes, UploadFieldTypes.Decimal, 0, UploadFieldTypes.STRING_MAX_LENGTH_255,
                ValueRequiredTypes.None, false);
            // Tax Code and Total are the only line item fields marked CreateOnly.
            line_item_template.AddField("Tax Code", "", false,
                UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255,
                ValueRequiredTypes.CreateOnly, true);
            line_item_template.AddField("Total", "", false,
                UploadFieldTypes.CurrencyTypes, UploadFieldTypes.Currency, 0, UploadFieldTypes.STRING_MAX_LENGTH_255,
                ValueRequiredTypes.CreateOnly, false);
            line_item_template.AddField("Unit Price", "", false,
                UploadFieldTypes.CurrencyTypes, UploadFieldTypes.Currency, 0, UploadFieldTypes.STRING_MAX_LENGTH_255,
                ValueRequiredTypes.None, false);
            line_item_template.AddField("Units", "", false,
                UploadFieldTypes.DecimalTypes, UploadFieldTypes.Decimal, 0, UploadFieldTypes.STRING_MAX_LENGTH_255,
                ValueRequiredTypes.None, false);

            // define the Payment multi-line field and its fields
            var payment_set_definition = upload_field_set.AddFieldSet(
                PAYMENT_FIELD_NAME, UploadFieldTypes.CommonTypes, true, ValueRequiredTypes.None);
            // The payment fields sit directly on the Payment set, with no template. Account, Date
            // and Total are marked Always required. Unlike the line item Account, Account here is
            // converted with ConvertToGuid, so it must hold GUID text.
            payment_set_definition.AddField("Account", "", false,
                UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255,
                ValueRequiredTypes.Always, true);
            payment_set_definition.AddField("Date", "", false,
                UploadFieldTypes.DateTypes, UploadFieldTypes.Date, 0, UploadFieldTypes.STRING_MAX_LENGTH_255,
                ValueRequiredTypes.Always, false);
            // Declared as Decimal, but ReadPaymentFields reads it into Amount with
            // ConvertToCurrency.
            payment_set_definition.AddField("Total", "", false,
                UploadFieldTypes.DecimalTypes, UploadFieldTypes.Decimal, 0, UploadFieldTypes.STRING_MAX_LENGTH_255,
                ValueRequiredTypes.Always, false);
            payment_set_definition.AddField("Method", "", false,
                UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255,
                ValueRequiredTypes.None, false);
            payment_set_definition.AddField("Memo", "", false,
                UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255,
                ValueRequiredTypes.None, false);

            // The layout is fixed, so nothing above can fail this method.
            return ActionResult.Success;
        }

        public ActionResult GetCustomUploadFields(IContext context, ISettings connection_settings,
            ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields)
        {
            // The provider offers no custom fields beyond the built-in layout.
            return ActionResult.Unsupported;
        }

        /// <summary>
        /// Routes a browse request by where the current field set sits. The value chosen by the
        /// helper comes back through field_value.
        /// </summary>
        public ActionResult BrowseStaticFieldValue(IContext context, ISettings connection_settings,
            ISettings upload_settings, IFieldSet current_field_set, string field_name, ref string field_value)
        {
            try
            {
                ApiClient connection;

                // If no client can be obtained, the method returns Failed without logging anything
                // of its own.
                if (!_connector.GetOrCreateClient(context, connection_settings, out connection))
                    return ActionResult.Failed;

                // The payment set sits directly under the root; line items are sets made from the
                // line item template. Their fields carry their plain names.
                if (current_field_set.Parent == current_field_set.Root && current_field_set.Name == PAYMENT_FIELD_NAME)
                {
                    // Both conditions must hold. A set named "Payment" nested under another set
                    // does not come here, and falls through to the template check and then the
                    // header branch.
                    return BrowsePaymentStaticFieldValue(context, connection, field_name, ref field_value);
                }
                else if (current_field_set.Definition.TemplateName == LINE_ITEM_TEMPLATE_NAME)
                {
                    // Any set built from the line item template comes here, whatever its own name.
                    // The Line Items container itself does not, because its definition is not the
                    // template.
                    return BrowseLineItemStaticFieldValue(context, connection, field_name, ref field_value);
                }

                // Root fields, the Line Items container and any other set fall back to header
                // browsing.
                return BrowseHeaderStaticFieldValue(context, connection, field_name, ref field_value);
            }
            catch (Exception ex)
            {
                // The exception is logged in full, and the user sees only its message with the
                // method name in front.
                context.LogException(LogLevel.Error, ex, false);
                context.LogUserErrorMessage("BrowseStaticFieldValue Ex: " + ex.Message);
                return ActionResult.Failed;
            }
        }

        /// <summary>
        /// Steps run in a fixed order: read the header, add the line items, upload, read the
        /// invoice back, add references, then pay if asked. A failure after the upload returns
        /// Failed even though the invoice already exists in the company file.
        /// </summary>
        public ActionResult UploadDocument(IContext context, ISettings connection_settings, ISettings upload_settings,
            IFieldSet upload_field_set, string document_path, string index_file_path,
            IDocumentReferenceCollection document_references, IDocumentInfo document_info)
        {
            try
            {
                ApiClient connection;

                if (!_connector.GetOrCreateClient(context, connection_settings, out connection))
                    return ActionResult.Failed;

                // Header lookups such as tax code and sales order use the connection before
                // anything is uploaded. An exception there is caught below, and no invoice is
                // created.
                var invoice = ReadHeaderFields(context, connection, upload_field_set.BuiltinFields);

                // read the Line Items into the sales invoice before uploading
                if (!upload_field_set.BuiltinFieldSets[LINE_ITEMS_FIELD_NAME].IsIgnored)
                {
                    // The ignore flag is checked on BuiltinFieldSets, but the line items are read
                    // from FieldSets, both by the same name.
                    var line_items =
                        ReadLineItemsFields(context, connection, upload_field_set.FieldSets[LINE_ITEMS_FIELD_NAME]);
                    // Items are appended in the order ReadLineItemsFields returns them, which is
                    // their name order.
                    invoice.Items.AddRange(line_items);
                }

                // The raw setting text chooses the layout in the switch below.
                var invoice_type = upload_settings[INVOICE_TYPE].Value;

                context.LogDebugMessage(LogLevel.Trace, "Upload Bill Type = " + invoice_type);

                // upload the sales invoice to MYOB
                var invoice_uid = Guid.Empty;
                var upload_error = "";
                var upload_success = false;

                // Exact, case-sensitive match on the setting text. For example, "Time Billing"
                // maps to InvoiceLayoutType.TimeBilling. Any other value runs no case, so
                // upload_success stays false and the method returns Failed.
                switch (invoice_type)
                {
                    case "Item":
                        upload_success = connection.UploadSalesInvoice(InvoiceLayoutType.Item, invoice,
                            out invoice_uid, out upload_error);
                        break;
                    case "Miscellaneous":
                        upload_success = connection.UploadSalesInvoice(InvoiceLayoutType.Miscellaneous, invoice,
                            out invoice_uid, out upload_error);
                        break;
                    case "Professional":
                        upload_success = connection.UploadSalesInvoice(InvoiceLayoutType.Professional, invoice,
                            out invoice_uid, out upload_error);
                        break;
                    case "Service":
                        upload_success = connection.UploadSalesInvoice(InvoiceLayoutType.Service, invoice,
                            out invoice_uid, out upload_error);
                        break;
                    case "Time Billing":
                        upload_success = connection.UploadSalesInvoice(InvoiceLayoutType.TimeBilling, invoice,
                            out invoice_uid, out upload_error);
                        break;
                }

                if (!upload_success)
                {
                    // upload_error carries whatever text the upload call set when it returned
                    // false.
                    context.LogUserErrorMessage(upload_error);
                    return ActionResult.Failed;
                }

                context.LogDebugMessage(LogLevel.Trace, "Attempting to get bill purchase number");

                // upload successful, so fetch the invoice number
                var new_invoice = connection.GetInvoiceByUid(invoice_uid, out upload_error);

                // A null result means the read-back failed. The invoice has already been created,
                // but no references are recorded and the action reports Failed.
                if (new_invoice == null)
                {
                    context.LogUserErrorMessage(upload_error);
                    return ActionResult.Failed;
                }

                context.LogDebugMessage(LogLevel.Trace, "Invoice number = " + new_invoice.Number);

                // add Invoice Number to the available document indexes
                document_references.Add("InvoiceNumber", "Invoice Number", new_invoice.Number, new_invoice.Number,
                    new_invoice.Number, DocumentReferenceTypes.Index);
                // The number is stored as an Index reference and the UID as ConnectorState, with
                // the UID string used for all three values.
                document_references.Add("InvoiceUid", "Invoice UID", invoice_uid.ToString(), invoice_uid.ToString(), invoice_uid.ToString(),
                    DocumentReferenceTypes.ConnectorState);

                // check whether we also need to pay the invoice
                if (upload_settings[PAY_INVOICE].Checked)
                {
                    // fetch the customer UID for the payment data record
                    var customer_field = upload_field_set.BuiltinFields["Customer"];
                    // This check comes after the invoice upload and the reference adds. A missing
                    // Customer fails the action while the invoice remains in the company file.
                    if (String.IsNullOrEmpty(customer_field.Value))
                    {
                        context.LogDebugMessage(LogLevel.Warning, "Customer UID is required to pay bill");
                        context.LogUserErrorMessage("Customer UID is required to pay bill");
                        return ActionResult.Failed;
                    }
                    // Same conversion as the header's Customer case, so the payment goes to the
                    // customer the invoice was raised for.
                    var customer_uid = customer_field.Value.ConvertToGuid();

                    // read payment fields into a payment data record
                    context.LogDebugMessage(LogLevel.Trace, "Extracting payment field values from upload fields");
                    // Payment fields are read from FieldSets without checking whether the set is
                    // ignored.
                    var payment_data = ReadPaymentFields(context,
                        upload_field_set.FieldSets[PAYMENT_FIELD_NAME].Fields, customer_uid);

                    // upload the payment
                    if (!connection.PayCustomerInvoice(payment_data, invoice_uid, out upload_error))
                    {
                        // The message states that the invoice went through, so the user knows only
                        // the payment step needs attention.
                        context.LogUserErrorMessage(
                            "Invoice uploaded okay, but payment failed with error: " + upload_error);
                        return ActionResult.Failed;
                    }
                }
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                // Same handling as in BrowseStaticFieldValue: full exception to the log, message
                // only to the user.
                context.LogException(LogLevel.Error, ex, false);
                context.LogUserErrorMessage("UploadDocument Ex: " + ex.Message);
                return ActionResult.Failed;
            }
        }

        /// <summary>
        /// Builds a SalesInvoice from the header fields. Fields with empty values are skipped, so
        /// the invoice's own defaults stay in place for them. Unknown names are ignored. If two
        /// fields carry the same name, the later one in enumeration order wins.
        /// </summary>
        private static SalesInvoice ReadHeaderFields(IContext context, ApiClient connection,
            IEnumerable<ITargetField> upload_fields)
        {
            var invoice = new SalesInvoice();

            foreach (var field in upload_fields)
            {
                // For example, an empty "Freight Total" leaves FreightTotal at its default instead
                // of being converted from an empty string.
                if (String.IsNullOrEmpty(field.Value)) continue;

                context.LogDebugMessage(LogLevel.Trace,
                    "Setting '" + field.Name + "' = '" + field.Value + "'");

                // C# string switches compare ordinally and are case-sensitive, so "invoice date"
                // would match no case and be dropped.
                switch (field.Name)
                {
                    case "Invoice Number":
                        invoice.InvoiceNumber = field.Value;
                        break;
                    case "Invoice Date":
                        invoice.Date = field.Value.ConvertToDate();
                        break;
                    case "Customer Purchase Order Number":
                        invoice.CustomerPurchaseOrderNumber = field.Value;
                        break;
                    case "Customer":
                        invoice.CustomerUID = field.Value.ConvertToGuid();
                        break;
                    case "Promised Date":
                        invoice.PromisedDate = field.Value.ConvertToDate();
                        break;
                    case "Ship To Address":
                        invoice.ShipToAddress = field.Value;
                        break;
                    case "Payment Is Due":
                        // The terms values are written into the invoice's existing Terms object;
                        // no new one is created here.
                        invoice.Terms.PaymentIsDue = field.Value.GetValue<TermsPaymentType>();
                        break;
                    case "Discount Date":
                        invoice.Terms.DiscountDate = field.Value.ConvertToInteger();
                        break;
                    case "Balance Due Date":
                        invoice.Terms.BalanceDueDate = field.Value.ConvertToInteger();
                        break;
                    case "Discount For Early Payment":
                        // The decimal result is narrowed to double to fit the terms property.
                        invoice.Terms.DiscountForEarlyPayment = (double) field.Value.ConvertToDecimal();
                        break;
                    case "Monthly Charge For Late Payment":
                        invoice.Terms.MonthlyChargeForLatePayment = (double) field.Value.ConvertToDecimal();
                        break;
                    case "Is Tax Inclusive":
                        invoice.IsTaxInclusive = field.Value.ConvertToBoolean();
                        break;
                    case "Net Total":
                        invoice.NetTotal = field.Value.ConvertToCurrency();
                        break;
                    case "Freight Total":
                        invoice.FreightTotal = field.Value.ConvertToCurrency();
                        break;
                    case "Freight Tax Code":
                        // This needs the live connection, which is why ReadHeaderFields takes an
                        // ApiClient.
                        invoice.FreightTaxCodeUID = UploadHelper.GetTaxCodeUidFromFieldValue(context, connection, field.Value);
                        break;
                    case "Tax Total":
                        invoice.TaxTotal = field.Value.ConvertToCurrency();
                        break;
                    case "Gross Total":
                        invoice.GrossTotal = field.Value.ConvertToCurrency();
                        break;
                    case "Category":
                        invoice.CategoryUID = field.Value.ConvertToGuid();
                        break;
                    case "Sales Person":
                        invoice.SalesPersonUID = field.Value.ConvertToGuid();
                        break;
                    case "Comments":
                        invoice.Comment = field.Value;
                        break;
                    case "Shipping Method":
                        invoice.ShippingMethod = field.Value;
                        break;
                    case "Journal Memo":
                        invoice.JournalMemo = field.Value;
                        break;
                    case "Referral Source":
                        invoice.ReferralSource = field.Value;
                        break;
                    case "Invoice Delivery Status":
                        invoice.InvoiceDeliveryStatus = field.Value.GetValue<DocumentAction>();
                        break;
                    case "Sales Order":
                        // Resolved with the connection, like the tax code, rather than parsed as a
                        // Guid.
                        invoice.SalesOrderUID = UploadHelper.GetSalesOrderUidFromFieldValue(context, connection, field.Value);
                        break;
                }
            }

            return invoice;
        }

        /// <summary>
        /// Builds one SalesLineItem for each usable set under Line Items. The sets are ordered by
        /// name with NaturalComparer, and that order becomes the item order on the invoice.
        /// </summary>
        private static IEnumerable<SalesLineItem> ReadLineItemsFields(IContext context, ApiClient connection,
            IFieldSet line_items_set)
        {
            context.LogDebugMessage(LogLevel.Trace, "Reading line items");

            // OrderBy is deferred, so the sort runs when the foreach below enumerates it.
            var ordered_sets = line_items_set.FieldSets.OrderBy(field => field.Name, new NaturalComparer());
            var line_items = new List<SalesLineItem>();

            foreach (var item_set in ordered_sets)
            {
                // Ignored sets are skipped before the template check, so they produce no warning.
                if (item_set.IsIgnored)
                {
                    context.LogDebugMessage(LogLevel.Trace,
                        "Skipping '" + item_set.Name + "', field set is ignored");
                    continue;
                }

                // A set not made from the line item template is skipped with a warning rather than
                // failing the upload.
                if (item_set.Definition.TemplateName != LINE_ITEM_TEMPLATE_NAME)
                {
                    context.LogDebugMessage(LogLevel.Warning,
                        "Skipping '" + item_set.Name + "', field set must derive from template '" +
                        LINE_ITEM_TEMPLATE_NAME + "'");
                    continue;
                }

                context.LogDebugMessage(LogLevel.Trace, "Reading line item '" + item_set.Name + "'");
                // Each set starts from a fresh item, so values never carry over from one line to
                // the next.
                var line_item = new SalesLineItem();

                foreach (var field in item_set.Fields)
                {
                    // An empty field leaves the matching property at its default.
                    if (String.IsNullOrEmpty(field.Value)) continue;

                    context.LogDebugMessage(LogLevel.Trace, "Setting '" + field.Name + "' = '" + field.Value + "'");

                    switch (field.Name)
                    {
                        case "Account":
                            // Account is resolved through UploadHelper, unlike the payment
                            // Account, which is parsed as a Guid.
                            line_item.AccountUID = UploadHelper.GetAccountUidFromFieldValue(context, connection, field.Value);
                            break;
                        case "Activity":
                            line_item.ActivityUID = UploadHelper.GetActivityUidFromFieldValue(context, connection, field.Value);
                            break;
                        case "Date":
                            line_item.Date = field.Value.ConvertToDate();
                            break;
                        case "Description":
                            line_item.Description = field.Value;
                            break;
                        case "Discount Percent":
                            line_item.DiscountPercent = field.Value.ConvertToDecimal();
                            break;
                        case "Job":
                            line_item.JobUID = UploadHelper.GetJobUidFromFieldValue(context, connection, field.Value);
                            break;
                        case "Hours":
                            // Hours, Rate and Units are all read with ConvertToCurrency.
                            line_item.Hours = field.Value.ConvertToCurrency();
                            break;
                        case "Inventory Item":
                            line_item.ItemUID = UploadHelper.GetItemUidFromFieldValue(context, connection, field.Value);
                            break;
                        case "Rate":
                            line_item.Rate = field.Value.ConvertToCurrency();
                            break;
                        case "Ship Quantity":
                            line_item.ShipQuantity = field.Value.ConvertToDecimal();
                            break;
                        case "Tax Code":
                            line_item.TaxCodeUID = UploadHelper.GetTaxCodeUidFromFieldValue(context, connection, field.Value);
                            break;
                        case "Total":
                            line_item.Total = field.Value.ConvertToCurrency();
                            break;
                        case "Unit Price":
                            line_item.UnitPrice = field.Value.ConvertToCurrency();
                            break;
                        case "Units":
                            line_item.Units = field.Value.ConvertToCurrency();
                            break;
                    }
                }

                // An item is added even when every field of its set was empty, leaving an item
                // with only default values.
                line_items.Add(line_item);
            }

            return line_items;
        }

        /// <summary>
        /// Builds the payment record for PayCustomerInvoice. The customer comes from the caller,
        /// not from the payment fields.
        /// </summary>
        private static CustomerPaymentFields ReadPaymentFields(IContext context,
            IEnumerable<ITargetField> upload_fields, Guid customer_uid)
        {
            var payment = new CustomerPaymentFields();
            // No payment field maps to CustomerUID, so the loop below cannot overwrite this value.
            payment.CustomerUID = customer_uid;

            foreach (var field in upload_fields)
            {
                // Empty fields are skipped, so a blank Method or Memo stays unset on the payment.
                if (String.IsNullOrEmpty(field.Value)) continue;

                context.LogDebugMessage(LogLevel.Trace, "Setting '" + field.Name + "' = '" + field.Value + "'");

                switch (field.Name)
                {
                    case "Account":
                        // Converted directly, so the payment Account field must hold GUID text.
                        payment.AccountUID = field.Value.ConvertToGuid();
                        break;
                    case "Date":
                        payment.Date = field.Value.ConvertToDate();
                        break;
                    case "Total":
                        // The field is named Total, but it is stored as the payment's Amount.
                        payment.Amount = field.Value.ConvertToCurrency();
                        break;
                    case "Method":
                        payment.PaymentMethod = field.Value;
                        break;
                    case "Memo":
                        payment.Memo = field.Value;
                        break;
                }
            }

            // The record is returned even when none of its required fields had values.
            return payment;
        }
    }
}
