/*
 * Exposes a purchase bill upload action to the host SDK. It declares the action's settings and
 * upload fields, answers value browsing for those fields, and uploads a document by creating a
 * bill in an AccountRight company file through an ApiClient obtained from the shared connector.
 * UploadDocument takes one of two routes: it builds a PurchaseInvoice from the header and line
 * item fields and uploads it as the chosen bill type, or it converts an existing purchase order
 * and copies a few header values onto the converted bill. Both routes then read the bill back by
 * its UID, record its number and UID as document references, and can pay it from the Payment field
 * set. Field names declared in GetBuiltinUploadFields are matched again as string literals in the
 * Read and Update helpers, so the two lists must be kept in step.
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

namespace PriraTor.Connectors.MyobAccountRight.Client.Actions
{
    /// <summary>
    /// Upload provider for uploading purchase bills to MYOB's accounting software
    /// </summary>
    [ActionDescriptor("PurchaseBill", "Purchase Bill")]
    class PurchaseBillUploadProvider : PurchaseBillUploadProviderBase, IUploadDocument
    {
        #region field names
        /// <summary>
        /// These names are used to find sets in the field set tree during browsing and upload, so
        /// they must stay equal to the names given when the sets are created in
        /// GetBuiltinUploadFields.
        /// </summary>
        private const string LINE_ITEMS_FIELD_NAME = "Line Items";
        private const string LINE_ITEM_TEMPLATE_NAME = "Line Item";
        private const string PAYMENT_FIELD_NAME = "Payment";
        #endregion

        /// <summary>
        /// Source of the ApiClient. Each browse and upload call asks it for a client with the
        /// current connection settings and returns False if none can be obtained.
        /// </summary>
        private readonly Connector _connector;

        /// <summary>
        /// Initializes a new instance of the <see cref="PurchaseBillUploadProvider" /> class.
        /// </summary>
        /// <param name="connector">The connector.</param>
        public PurchaseBillUploadProvider(Connector connector)
        {
            _connector = connector;
        }

        /// <summary>
        /// Set the definitions for the actions upload settings
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="upload_settings">The upload_settings.</param>
        /// <returns><c>true</c> to keep <paramref name="upload_settings" />, <c>false</c> to reset to its initial state</returns>
        public bool SettingDefinitions(IContext context, ISettings upload_settings)
        {
            // The default "Professional" is one of the four strings UploadDocument switches on. A
            // stored value outside those four makes the upload fail without calling
            // UploadPurchaseInvoice.
            upload_settings.AddListSetting(BILL_TYPE,
                                           "Bill Type",
                                           "Select the bill type to upload to the company file.",
                                           ConnectorEditModes.StandardEditing,
                                           "Professional",
                                           PurchaseBillTypes.All);

            // When this is checked, UploadDocument pays the bill right after creating it, and it
            // then requires a non-empty Supplier field.
            upload_settings.AddCheckBoxSetting(PAY_BILL,
                                               "Pay Bill",
                                               "Check this option to pay the uploaded bill.");
            return true;
        }

        /// <summary>
        /// Gets the builtin upload fields available from the external system
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="connection_settings">The connection settings.</param>
        /// <param name="upload_settings">The upload settings.</param>
        /// <param name="upload_field_set">The upload field set.</param>
        /// <returns>True to keep the standard upload fields value</returns>
        public ActionResult GetBuiltinUploadFields(IContext context,
                                                   ISettings connection_settings,
                                                   ISettings upload_settings,
                                                   IFieldSetDefinition upload_field_set)
        {
            // Because arbitrary field names are allowed, users can add fields the Read helpers do
            // not know. Those fields fall through the default branch of each switch and their
            // values are dropped.
            upload_field_set.AvailableFieldTypes = UploadFieldTypes.CommonTypes;
            upload_field_set.AllowArbitraryFieldNameEntry = true;

            // The names given here are the keys the Read and Update helpers switch on. If one is
            // renamed here without renaming the matching case, its value goes unread and no error
            // is raised.
            upload_field_set.AddField("Supplier", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysRequired, true);
            upload_field_set.AddField("Category", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysIgnored, true);
            upload_field_set.AddField("Invoice Number", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysRequired, false);
            upload_field_set.AddField("Invoice Date", "", false, UploadFieldTypes.DateTypes, "Date", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysRequired, false);
            upload_field_set.AddField("Purchase Order", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysIgnored, false);
            // This field holds the number of the purchase order to convert; any non-empty value
            // switches the upload to the conversion path.
            upload_field_set.AddField("Convert Purchase Order To Bill", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysIgnored, true);
            upload_field_set.AddField("Net Total", "", false, UploadFieldTypes.CurrencyTypes, "Currency", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysIgnored, false);
            upload_field_set.AddField("Tax Total", "", false, UploadFieldTypes.CurrencyTypes, "Currency", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysIgnored, false);
            upload_field_set.AddField("Gross Total", "", false, UploadFieldTypes.CurrencyTypes, "Currency", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysRequired, false);
            // This is the only field declared with a non-empty default. ReadHeaderFields passes it
            // through ConvertToBoolean to set IsTaxInclusive.
            upload_field_set.AddField("Is Tax Inclusive", "Y", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysRequired, false);
            upload_field_set.AddField("Comments", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysIgnored, false);
            upload_field_set.AddField("Journal Memo", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysIgnored, false);
            upload_field_set.AddField("Freight Total", "", false, UploadFieldTypes.CurrencyTypes, "Currency", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysIgnored, false);
            upload_field_set.AddField("Freight Tax Code", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysIgnored, true);
            upload_field_set.AddField("Foreign Currency", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysIgnored, true);

            // Line Items is a container whose child sets are created from the Line Item template.
            // ReadLineItemsFields later accepts only children whose definition names that
            // template.
            var line_items_set = upload_field_set.AddFieldSet(LINE_ITEMS_FIELD_NAME, UploadFieldTypes.CommonTypes, true, ValueRequiredTypes.AlwaysIgnored);
            var line_item_template_set = line_items_set.Templates.AddFieldSet(LINE_ITEM_TEMPLATE_NAME, UploadFieldTypes.CommonTypes, false, ValueRequiredTypes.AlwaysIgnored);
            line_item_template_set.AddField("Account", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysIgnored, true);
            line_item_template_set.AddField("Date", "", false, UploadFieldTypes.DateTypes, "Date", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysIgnored, false);
            line_item_template_set.AddField("Description", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysIgnored, false);
            line_item_template_set.AddField("Discount percent", "", false, UploadFieldTypes.DecimalTypes, "Decimal", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysIgnored, false);
            line_item_template_set.AddField("Inventory Item", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysIgnored, true);
            line_item_template_set.AddField("Job", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysIgnored, true);
            line_item_template_set.AddField("Bill Quantity", "", false, UploadFieldTypes.DecimalTypes, "Decimal", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysIgnored, false);
            line_item_template_set.AddField("Received Quantity", "", false, UploadFieldTypes.DecimalTypes, "Decimal", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysIgnored, false);
            line_item_template_set.AddField("Tax Code", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysRequired, true);
            line_item_template_set.AddField("Total", "", false, UploadFieldTypes.CurrencyTypes, "Currency", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysRequired, false);
            line_item_template_set.AddField("Unit Price", "", false, UploadFieldTypes.CurrencyTypes, "Currency", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysIgnored, false);

            // Payment is a direct child of the root. BrowseStaticFieldValue recognises it by that
            // position and its name, and UploadDocument reads it only when Pay Bill is checked.
            var payment_set = upload_field_set.AddFieldSet(PAYMENT_FIELD_NAME, UploadFieldTypes.CommonTypes, false, ValueRequiredTypes.AlwaysIgnored);
            payment_set.AddField("Account", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysRequired, true);
            payment_set.AddField("Date", "", false, UploadFieldTypes.DateTypes, "Date", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysRequired, false);
            payment_set.AddField("Total", "", false, UploadFieldTypes.DecimalTypes, "Decimal", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysRequired, false);
            payment_set.AddField("Memo", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysIgnored, false);

            return ActionResult.True;
        }

        /// <summary>
        /// Gets the custom upload fields available within the current field set
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="connection_settings">The connection settings.</param>
        /// <param name="upload_settings">The upload settings.</param>
        /// <param name="current_field_set">The current field set, or null if browsing the base ICustomIndexFields.</param>
        /// <param name="custom_fields">The custom fields to browse.</param>
        /// <returns>True to keep the standard upload fields value</returns>
        public ActionResult GetCustomUploadFields(IContext context,
                                                  ISettings connection_settings,
                                                  ISettings upload_settings,
                                                  IFieldSet current_field_set,
                                                  ICustomFields custom_fields)
        {
            // Returns ActionResult.Default without adding anything to custom_fields, so only the
            // builtin fields above are offered.
            return ActionResult.Default;
        }

        /// <summary>
        /// Attempts to browse and find the current field value.
        /// </summary>
        /// <param name="context">The current context within which the action will execute</param>
        /// <param name="connection_settings">The actions connection settings</param>
        /// <param name="upload_settings">The actions upload settings</param>
        /// <param name="current_field_set">The field set to browse values for</param>
        /// <param name="field_name">The field to find the value for</param>
        /// <param name="field_value">A matching static field to return</param>
        /// <returns>ActionResult.True to keep the standard upload fields value</returns>
        public ActionResult BrowseStaticFieldValue(IContext context,
                                                   ISettings connection_settings,
                                                   ISettings upload_settings,
                                                   IFieldSet current_field_set,
                                                   string field_name,
                                                   ref string field_value)
        {
            try
            {
                // A client is needed before any lookup. If none is available the method returns
                // False and field_value stays as it was passed in.
                if(!_connector.GetOrCreateClient(context, connection_settings, out ApiClient connection))
                {
                    return ActionResult.False;
                }

                // The order of checks matters. Payment is tested first by its position under the
                // root and its name, then any set built from the Line Item template, and
                // everything else, including the root header, is browsed as a header field.
                // Payment and line item sets share field names such as Account and Date, so
                // dispatching by set rather than by field name keeps each lookup in the right
                // context.
                if (current_field_set.Parent == current_field_set.Root && current_field_set.Name == PAYMENT_FIELD_NAME)
                {
                    return BrowsePaymentStaticFieldValue(context, connection, field_name, ref field_value);
                }
                if (current_field_set.Definition.TemplateName == LINE_ITEM_TEMPLATE_NAME)
                {
                    return BrowseLineItemStaticFieldValue(context, connection, field_name, ref field_value);
                }
                return BrowseHeaderStaticFieldValue(context, connection, field_name, ref field_value);
            }
            catch(Exception x)
            {
                // Any exception from the client or the browse helpers is logged and returned as
                // False, so the host sees a failed browse rather than an exception.
                context.LogException(LogLevel.Error, x);
                context.LogUserErrorMessage("BrowseStaticFieldValue Ex: " + x.Message);
                return ActionResult.False;
            }
        }

        /// <summary>
        /// Upload the document to the ECM system.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="connection_settings">The action connection settings.</param>
        /// <param name="upload_settings">The action upload settings</param>
        /// <param name="upload_field_set">The upload field values.</param>
        /// <param name="document_path">The path to the document to upload.</param>
        /// <param name="index_file_path">If specified, the path to the optional index file.</param>
        /// <param name="document_references">References to the uploaded documents that can be used later for updating the index file.</param>
        /// <param name="document_info">Information about the original file used to create the document file that is being uploaded.</param>
        /// <returns>Returns True on success, False on failure.</returns>
        public ActionResult UploadDocument(IContext context,
                                           ISettings connection_settings,
                                           ISettings upload_settings,
                                           IFieldSet upload_field_set,
                                           string document_path,
                                           string index_file_path,
                                           IDocumentReferenceCollection document_references,
                                           IDocumentInfo document_info)
        {
            try
            {
                // When no client is available, nothing has been created yet, so returning False
                // here leaves the company file unchanged.
                if (!_connector.GetOrCreateClient(context, connection_settings, out ApiClient connection))
                {
                    return ActionResult.False;
                }

                // The value is passed unchanged to ConvertPurchaseOrderToBill. The Purchase Order
                // header field, by contrast, is resolved through UploadHelper.
                string convert_from_uid_value = upload_field_set.BuiltinFields["Convert Purchase Order To Bill"].Value;
                // Stays Guid.Empty until one of the two routes sets it through an out parameter.
                // Each route returns before the read-back if it fails.
                Guid bill_uid = Guid.Empty;
                string failure_reason = "";

                // Two paths: with no purchase order number, a new bill is built from the header and
                // line item fields; otherwise an existing purchase order is converted and the
                // header fields are applied to it.
                if (String.IsNullOrEmpty(convert_from_uid_value))
                {
                    // Header values come from BuiltinFields here, whereas the conversion route
                    // below reads upload_field_set.Fields.
                    var purchase_invoice = ReadHeaderFields(context,
                                                   connection,
                                                   upload_field_set.BuiltinFields);
                    // When the Line Items set is ignored, no line items are added and the bill
                    // carries only header values.
                    if(!upload_field_set.BuiltinFieldSets[LINE_ITEMS_FIELD_NAME].IsIgnored)
                    {
                        // Line items are read from FieldSets, although the ignore check above used
                        // BuiltinFieldSets; both are looked up by the same name.
                        var line_items = ReadLineItemsFields(context,
                                                             connection,
                                                             upload_field_set.FieldSets[LINE_ITEMS_FIELD_NAME]);
                        purchase_invoice.Items.AddRange(line_items);
                    }

                    // The bill type matters only on this route; the conversion route never reads
                    // it.
                    string bill_type = upload_settings[BILL_TYPE].Value;

                    context.LogDebugMessage(LogLevel.Trace, "Upload Bill Type = " + bill_type);

                    /* Specific for this connector */
                    bool success = false;
                    // Each case maps a setting string to the SDK BillType, so these strings must
                    // match the values offered by PurchaseBillTypes.All. An unmatched value falls
                    // to default, which leaves success false and failure_reason empty, and the
                    // method then returns False without calling the API.
                    switch (bill_type)
                    {
                        case "Item":
                            success = connection.UploadPurchaseInvoice(MYOB.AccountRight.SDK.Contracts.Version2.Purchase.BillType.Item, purchase_invoice, out bill_uid, out failure_reason);
                            break;
                        case "Miscellaneous":
                            success = connection.UploadPurchaseInvoice(MYOB.AccountRight.SDK.Contracts.Version2.Purchase.BillType.Miscellaneous, purchase_invoice, out bill_uid, out failure_reason);
                            break;
                        case "Professional":
                            success = connection.UploadPurchaseInvoice(MYOB.AccountRight.SDK.Contracts.Version2.Purchase.BillType.Professional, purchase_invoice, out bill_uid, out failure_reason);
                            break;
                        case "Service":
                            success = connection.UploadPurchaseInvoice(MYOB.AccountRight.SDK.Contracts.Version2.Purchase.BillType.Service, purchase_invoice, out bill_uid, out failure_reason);
                            break;
                        default:
                            break;
                    }

                    if (!success)
                    {
                        context.LogUserErrorMessage(failure_reason);
                        return ActionResult.False;
                    }
                }
                else
                {
                    // The lambda captures context, connection and the field set.
                    // ConvertPurchaseOrderToBill can then invoke it with the converted bill so
                    // that UpdateConvertedBillBeforeSave copies header values onto it. Line items
                    // and totals from the upload are not applied on this route.
                    Action<MYOB.AccountRight.SDK.Contracts.Version2.Purchase.Bill> converted_bill_action =
                        converted_bill => UpdateConvertedBillBeforeSave(context, connection, upload_field_set.Fields, converted_bill);
                    if (!connection.ConvertPurchaseOrderToBill(convert_from_uid_value, converted_bill_action, out bill_uid, out failure_reason))
                    {
                        context.LogUserErrorMessage(failure_reason);
                        return ActionResult.False;
                    }
                }

                context.LogDebugMessage(LogLevel.Trace, "Attempting to get bill purchase number");
                // Both routes yield only a UID, so the bill is fetched again to learn the number
                // it was given. A null result makes the action fail even though the bill was
                // already created or converted.
                var bill = connection.GetBillByUid(bill_uid, out failure_reason);
                if (bill == null)
                {
                    context.LogUserErrorMessage(failure_reason);
                    return ActionResult.False;
                }

                context.LogDebugMessage(LogLevel.Trace, "Purchase bill number = " + bill.Number);

                // The bill number is recorded as document metadata, with the same string passed
                // for all three value arguments.
                document_references.Add(
                    "BillNumber",
                    "Bill Number",
                    bill.Number,
                    bill.Number,
                    bill.Number,
                    DocumentReferenceTypes.DocumentMetaData);

                // The UID is stored as an Internal reference in Guid's default string form, so
                // later steps can find the bill without looking up its number.
                document_references.Add(
                    "BillUid",
                    "Bill UID",
                    bill_uid.ToString(),
                    bill_uid.ToString(),
                    bill_uid.ToString(),
                    DocumentReferenceTypes.Internal);

                // Payment runs after both references are added, so a failed payment leaves them in
                // the collection while the action returns False.
                if (upload_settings[PAY_BILL].Checked)
                {
                    var supplier_field = upload_field_set.BuiltinFields["Supplier"];
                    // Supplier is required for payment on both routes, although the conversion
                    // route does not otherwise use it.
                    if(String.IsNullOrEmpty(supplier_field.Value))
                    {
                        context.LogDebugMessage(LogLevel.Warning, "Supplier UID is required to pay bill");
                        context.LogUserErrorMessage("Supplier UID is required to pay bill");
                        return ActionResult.False;
                    }
                    else
                    {
                        // The supplier value is parsed directly as a GUID, the same conversion
                        // ReadHeaderFields applies to the Supplier field.
                        Guid supplier_uid = supplier_field.Value.ConvertToGuid();
                        context.LogDebugMessage(LogLevel.Trace, "Extracting payment field values from upload fields");
                        SupplierPaymentFields payment_fields = ReadPaymentFields(context, upload_field_set.FieldSets[PAYMENT_FIELD_NAME].Fields, supplier_uid);
                        // A payment failure returns False with a message saying the bill was
                        // uploaded, because this method does not remove the bill created or
                        // converted above.
                        if(!connection.PaySupplierBill(payment_fields, bill_uid, out failure_reason))
                        {
                            context.LogUserErrorMessage("Bill uploaded okay, but payment failed with error: " + failure_reason);
                            return ActionResult.False;
                        }
                    }
                }

                return ActionResult.True;
            }
            catch(Exception x)
            {
                // Any exception ends as a logged False, including one thrown inside the conversion
                // callback. Steps already completed in the company file are not reversed here.
                context.LogException(LogLevel.Error, x);
                context.LogUserErrorMessage("UploadDocument Ex: " + x.Message);
                return ActionResult.False;
            }
        }

        /// <summary>
        /// Copies a subset of non-empty header values onto the bill produced by a purchase order
        /// conversion. Supplier, totals, tax, freight, currency and Purchase Order have no case
        /// here, so the converted bill keeps its own values for those.
        /// </summary>
        private static void UpdateConvertedBillBeforeSave(IContext context,
                                                          ApiClient connection,
                                                          IEnumerable<ITargetField> upload_fields,
                                                          MYOB.AccountRight.SDK.Contracts.Version2.Purchase.Bill bill)
        {
            // Only fields that are supported by the MYOB Api.
            foreach (var field in upload_fields)
            {
                if (!String.IsNullOrEmpty(field.Value))
                {
                    switch (field.Name)
                    {
                        case "Category":
                            context.LogDebugMessage(LogLevel.Trace, $"Setting 'Category' = '{field.Value}'");
                            // As in ReadHeaderFields, Category is taken as a GUID. Here it is
                            // wrapped with ApiClient.GuidToLink, because Bill.Category holds a
                            // CategoryLink rather than a plain UID.
                            bill.Category = ApiClient.GuidToLink<MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger.CategoryLink>(field.Value.ConvertToGuid());
                            break;
                        case "Invoice Number":
                            context.LogDebugMessage(LogLevel.Trace, $"Setting 'SupplierInvoiceNumber' = '{field.Value}'");
                            bill.SupplierInvoiceNumber = field.Value;
                            break;
                        case "Invoice Date":
                            context.LogDebugMessage(LogLevel.Trace, $"Setting 'Date' = '{field.Value}'");
                            bill.Date = field.Value.ConvertToDate();
                            break;
                        case "Comments":
                            context.LogDebugMessage(LogLevel.Trace, $"Setting 'Comment' = '{field.Value}'");
                            bill.Comment = field.Value;
                            break;
                        case "Journal Memo":
                            // Unlike the other cases, this assignment is not logged.
                            bill.JournalMemo = field.Value;
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the new bill's header by matching each non-empty field on its name. Empty values
        /// are skipped, so the PurchaseInvoice keeps its defaults for them. Unknown names,
        /// including Convert Purchase Order To Bill, fall to default. Purchase Order, Freight Tax
        /// Code and Foreign Currency are resolved through UploadHelper with the connection, while
        /// Supplier and Category are parsed directly as GUIDs.
        /// </summary>
        private static PurchaseInvoice ReadHeaderFields(IContext context,
                                                        ApiClient connection,
                                                        IEnumerable<ITargetField> upload_fields)
        {
            var purchase_invoice = new PurchaseInvoice();
            foreach (var field in upload_fields)
            {
                if (!String.IsNullOrEmpty(field.Value))
                {
                    // This log line runs before the switch, so fields with no matching case are
                    // logged too even though their values are dropped.
                    context.LogDebugMessage(LogLevel.Trace, $"Setting '{field.Name}' = '{field.Value}'");
                    switch (field.Name)
                    {
                        case "Supplier":
                            purchase_invoice.SupplierUID = field.Value.ConvertToGuid();
                            break;
                        case "Category":
                            purchase_invoice.CategoryUID = field.Value.ConvertToGuid();
                            break;
                        case "Invoice Number":
                            purchase_invoice.InvoiceNumber = field.Value;
                            break;
                        case "Invoice Date":
                            purchase_invoice.Date = field.Value.ConvertToDate();
                            break;
                        case "Purchase Order":
                            // This only links the new bill to a purchase order through
                            // UploadHelper. Converting an order goes through the separate Convert
                            // Purchase Order To Bill field and the other route in UploadDocument.
                            purchase_invoice.PurchaseOrderUid = UploadHelper.GetPurchaseOrderUidFromFieldValue(context, connection, field.Value);
                            break;
                        case "Comments":
                            purchase_invoice.Comments = field.Value;
                            break;
                        case "Journal Memo":
                            purchase_invoice.JournalMemo = field.Value;
                            break;
                        case "Net Total":
                            purchase_invoice.NetTotal = field.Value.ConvertToCurrency();
                            break;
                        case "Tax Total":
                            purchase_invoice.TaxTotal = field.Value.ConvertToCurrency();
                            break;
                        case "Gross Total":
                            purchase_invoice.GrossTotal = field.Value.ConvertToCurrency();
                            break;
                        case "Is Tax Inclusive":
                            purchase_invoice.IsTaxInclusive = field.Value.ConvertToBoolean();
                            break;
                        case "Freight Total":
                            purchase_invoice.FreightTotal = field.Value.ConvertToCurrency();
                            break;
                        case "Freight Tax Code":
                            purchase_invoice.FreightTaxCodeUID = UploadHelper.GetTaxCodeUidFromFieldValue(context, connection, field.Value);
                            break;
                        case "Foreign Currency":
                            purchase_invoice.ForeignCurrencyUid = UploadHelper.GetCurrencyUidFromFieldValue(context, connection, field.Value);
                            break;
                        default:
                            break;
                    }
                }
            }

            return purchase_invoice;
        }

        /// <summary>
        /// Turns each child set of Line Items into one PurchaseLineItem, ordered by set name using
        /// NaturalComparer, so the bill's line order follows the set names rather than the
        /// collection order. An empty Line Items set yields an empty list.
        /// </summary>
        private static IEnumerable<PurchaseLineItem> ReadLineItemsFields(IContext context,
                                                                         ApiClient connection,
                                                                         IFieldSet line_items_set)
        {
            context.LogDebugMessage(LogLevel.Trace, "Reading line items");

            var ordered_sets = line_items_set.FieldSets.OrderBy(field => field.Name, new NaturalComparer());
            var line_items = new List<PurchaseLineItem>();
            foreach (var item_set in ordered_sets)
            {
                // Ignored sets and sets not built from the template are skipped without failing
                // the upload, so a stray set contributes no line.
                if (item_set.IsIgnored)
                {
                    context.LogDebugMessage(LogLevel.Trace, $"Skipping '{item_set.Name}', field set is ignored");
                    continue;
                }
                
                if (item_set.Definition.TemplateName != LINE_ITEM_TEMPLATE_NAME)
                {
                    context.LogDebugMessage(LogLevel.Warning, $"Skipping '{item_set.Name}', field set must derive from template '{LINE_ITEM_TEMPLATE_NAME}'");
                    continue;
                }
                        
                context.LogDebugMessage(LogLevel.Trace, $"Reading line item '{item_set.Name}'");
                // An item is added even when every field in its set is empty, which gives a line
                // holding PurchaseLineItem defaults.
                var item = new PurchaseLineItem();
                foreach (var field in item_set.Fields)
                {
                    if (!String.IsNullOrEmpty(field.Value))
                    {
                        context.LogDebugMessage(LogLevel.Trace, $"Setting '{field.Name}' = '{field.Value}'");
                        switch (field.Name)
                        {
                            case "Description":
                                item.Description = field.Value;
                                break;
                            case "Job":
                                // Job, Tax Code, Account and Inventory Item are resolved through
                                // UploadHelper with the connection, unlike the plain parsing used
                                // for dates, numbers and amounts.
                                item.JobUID = UploadHelper.GetJobUidFromFieldValue(context, connection, field.Value);
                                break;
                            case "Tax Code":
                                item.TaxCodeUID = UploadHelper.GetTaxCodeUidFromFieldValue(context, connection, field.Value);
                                break;
                            case "Total":
                                item.Total = field.Value.ConvertToCurrency();
                                break;
                            case "Account":
                                item.AccountUID = UploadHelper.GetAccountUidFromFieldValue(context, connection, field.Value);
                                break;
                            case "Date":
                                item.Date = field.Value.ConvertToDate();
                                break;
                            case "Bill Quantity":
                                // Bill Quantity maps to Quantity, while Received Quantity is
                                // stored separately below.
                                item.Quantity = field.Value.ConvertToDecimal();
                                break;
                            case "Discount percent":
                                item.Discount = field.Value.ConvertToDecimal();
                                break;
                            case "Inventory Item":
                                item.ItemUID = UploadHelper.GetItemUidFromFieldValue(context, connection, field.Value);
                                break;
                            case "Received Quantity":
                                item.ReceivedQuantity = field.Value.ConvertToDecimal();
                                break;
                            case "Unit Price":
                                item.UnitPrice = field.Value.ConvertToCurrency();
                                break;
                            default:
                                break;
                        }
                    }
                }

                line_items.Add(item);
            }

            return line_items;
        }

        /// <summary>
        /// Gathers the Payment set's values into SupplierPaymentFields. The supplier comes from the
        /// header Supplier field rather than from this set. Empty values are skipped and unknown
        /// names are ignored.
        /// </summary>
        private static SupplierPaymentFields ReadPaymentFields(IContext context,
                                                               IEnumerable<ITargetField> upload_fields,
                                                               Guid supplier_uid)
        {
            context.LogDebugMessage(LogLevel.Trace, "Reading payment fields");

            var fields = new SupplierPaymentFields();
            fields.SupplierUID = supplier_uid;

            foreach (var field in upload_fields)
            {
                if (!String.IsNullOrEmpty(field.Value))
                {
                    context.LogDebugMessage(LogLevel.Trace, $"Setting '{field.Name}' = '{field.Value}'");
                    switch (field.Name)
                    {
                        case "Account":
                            // The payment account is parsed directly as a GUID, unlike the line
                            // item Account field, which is resolved through UploadHelper.
                            fields.AccountUID = field.Value.ConvertToGuid();
                            break;
                        case "Date":
                            fields.Date = field.Value.ConvertToDate();
                            break;
                        case "Memo":
                            fields.Memo = field.Value;
                            break;
                        case "Total":
                            // The Total field becomes the payment Amount through
                            // ConvertToCurrency.
                            fields.Amount = field.Value.ConvertToCurrency();
                            break;
                        default:
                            break;
                    }
                }
            }

            return fields;
        }
    }
}
