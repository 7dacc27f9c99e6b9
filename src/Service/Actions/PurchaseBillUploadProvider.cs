/*
 * Uploads a purchase bill to an AccountRight company file through the ApiClient that the connector
 * supplies. The server first calls SettingDefinitions and GetBuiltinUploadFieldsAsync to learn the
 * bill type and pay options and the field layout: header fields, a repeated Line Items set built
 * from the Line Item template, and a single Payment set. UploadDocumentAsync then reads the mapped
 * values back by those same names. It either builds a new PurchaseInvoice from the header and line
 * fields and uploads it under the chosen bill type, or converts an existing purchase order into a
 * bill and patches a few header values in a callback before the bill is saved. Both paths then
 * fetch the bill by UID, record its number and UID as document references, and may pay it. Field
 * names are repeated as string literals in the definition and reading methods, so renaming one
 * side without the other stops that value being read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PriraTor.Connectors.MyobAccountRight.Library;
using PriraTor.Connectors.MyobAccountRight.Shared.Upload;

using PriraTor.Connectors.MyobAccountRight.Utils;

using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Actions.Upload;
using PriraTor.Connectors.Sdk.Service.Authorisation;

using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;
using MYOB.AccountRight.SDK.Contracts.Version2.Purchase;

namespace PriraTor.Connectors.MyobAccountRight.Service.Actions
{
    /// <summary>
    /// The attribute gives the action its identifier, title and description; the class then handles
    /// the IUpload calls through the methods below.
    /// </summary>
    [ActionDescriptor("PurchaseBill",
        "Upload Purchase Bill",
        Description = "Upload a purchase bill.")]
    internal class PurchaseBillUploadProvider : PurchaseBillUploadProviderBase, IUpload
    {
        /// <summary>
        /// LINE_ITEMS_FIELD_NAME both defines the repeated set and looks it up during upload.
        /// LINE_ITEM_TEMPLATE_NAME is compared in ReadLineItemFields, where sets made from any
        /// other template are logged and skipped.
        /// </summary>
        private const string LINE_ITEMS_FIELD_NAME = "Line Items";
        private const string LINE_ITEM_TEMPLATE_NAME = "Line Item";

        /// <summary>
        /// Name of the single payment field set, which is read only when the Pay Bill setting is
        /// checked.
        /// </summary>
        private const string PAYMENT_FIELD_NAME = "Payment";

        /// <summary>
        /// Held for the provider's lifetime and asked for an ApiClient at the start of every
        /// upload.
        /// </summary>
        private readonly Connector _connector;

        /// <summary>Non-default constructor.</summary>
        public PurchaseBillUploadProvider(Connector connector)
        {
            _connector = connector;
        }

        /// <summary>Called by the server to define available connection settings.</summary>
        public bool SettingDefinitions(IContext context, ISettings upload_settings)
        {
            // The bill type defaults to "Professional". UploadDocumentAsync switches on the
            // selected string, so only "Item", "Miscellaneous", "Professional" and "Service" lead
            // to an upload; any other value makes the upload report an error.
            upload_settings.AddListSetting(BILL_TYPE, "Bill Type", "Select the bill type to upload to the company file.", "Professional", PurchaseBillTypes.All);
            // Off by default. When checked, UploadDocumentAsync pays the bill after uploading it,
            // using the Payment set and the Supplier field.
            upload_settings.AddCheckBoxSetting(PAY_BILL, "Pay Bill", "Check this option to pay the uploaded bill.", "true", "false", false);

            return true;
        }

        /// <summary>
        /// Called by the server to define builtin upload fields and their matching types for this action.
        ///
        /// Please return builtin upload fields as the master/anchor fields to which upload field sets can be mapped.
        ///
        /// Also indicate the field types supported by the action and whether users are allowed to enter arbitrary
        /// field names (ie. builtin and custom upload field names) manually.
        /// </summary>
        public async Task<ActionResult> GetBuiltinUploadFieldsAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings upload_settings, IFieldSetDefinition upload_field_set, CancellationToken cancellation_token)
        {
            // With arbitrary names allowed, users can map fields beyond those listed here. The
            // readers below ignore any name their switch does not handle.
            upload_field_set.AvailableFieldTypes = UploadFieldTypes.CommonTypes;
            upload_field_set.AllowArbitraryFieldNameEntry = true;

            // Supplier is read again by name when paying the bill, and the action fails if it is
            // empty at that point.
            upload_field_set.AddField("Supplier", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.EXACT);
            upload_field_set.AddField("Category", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.OPTIONAL);
            upload_field_set.AddField("Invoice Number", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.EXACT);
            upload_field_set.AddField("Invoice Date", "", false, UploadFieldTypes.DateTypes, "Date", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.EXACT);
            upload_field_set.AddField("Purchase Order", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.OPTIONAL);
            // A non-empty value here selects the conversion path in UploadDocumentAsync. On that
            // path most header fields go unused; only the five names handled by
            // UpdateConvertedBillBeforeSave change the bill.
            upload_field_set.AddField("Convert Purchase Order To Bill", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.OPTIONAL);
            upload_field_set.AddField("Net Total", "", false, UploadFieldTypes.CurrencyTypes, "Currency", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.OPTIONAL);
            upload_field_set.AddField("Tax Total", "", false, UploadFieldTypes.CurrencyTypes, "Currency", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.OPTIONAL);
            upload_field_set.AddField("Gross Total", "", false, UploadFieldTypes.CurrencyTypes, "Currency", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.EXACT);
            // Defaults to "Y" and is turned into the invoice's IsTaxInclusive flag by
            // ConvertToBoolean in ReadHeaderFields.
            upload_field_set.AddField("Is Tax Inclusive", "Y", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.EXACT);
            upload_field_set.AddField("Comments", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.OPTIONAL);
            upload_field_set.AddField("Journal Memo", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.OPTIONAL);
            upload_field_set.AddField("Freight Total", "", false, UploadFieldTypes.CurrencyTypes, "Currency", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.OPTIONAL);
            upload_field_set.AddField("Freight Tax Code", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.OPTIONAL);
            upload_field_set.AddField("Foreign Currency", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.OPTIONAL);

            // The outer set may repeat, one child set per bill line, and each child is created
            // from the template below. The template itself does not repeat.
            var line_item_field_set = upload_field_set.AddFieldSet(LINE_ITEMS_FIELD_NAME, UploadFieldTypes.CommonTypes, allow_repeated_field_sets: true);
            var line_item_template = line_item_field_set.Templates.AddFieldSet(LINE_ITEM_TEMPLATE_NAME, UploadFieldTypes.CommonTypes, allow_repeated_field_sets: false);
            line_item_template.AddField("Account", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.OPTIONAL);
            line_item_template.AddField("Date", "", false, UploadFieldTypes.DateTypes, "Date", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.OPTIONAL);
            line_item_template.AddField("Description", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.OPTIONAL);
            line_item_template.AddField("Discount percent", "", false, UploadFieldTypes.DecimalTypes, "Decimal", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.OPTIONAL);
            line_item_template.AddField("Inventory Item", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.OPTIONAL);
            line_item_template.AddField("Job", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.OPTIONAL);
            line_item_template.AddField("Bill Quantity", "", false, UploadFieldTypes.DecimalTypes, "Decimal", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.OPTIONAL);
            line_item_template.AddField("Received Quantity", "", false, UploadFieldTypes.DecimalTypes, "Decimal", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.OPTIONAL);
            line_item_template.AddField("Tax Code", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.EXACT);
            line_item_template.AddField("Total", "", false, UploadFieldTypes.CurrencyTypes, "Currency", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.EXACT);
            line_item_template.AddField("Unit Price", "", false, UploadFieldTypes.CurrencyTypes, "Currency", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.OPTIONAL);

            // Not repeated, so one payment at most per bill. Its Account value must be a GUID
            // string, because ReadPaymentFields converts it directly and does not look it up.
            var payment_field_set = upload_field_set.AddFieldSet(PAYMENT_FIELD_NAME, UploadFieldTypes.CommonTypes, allow_repeated_field_sets: false);
            payment_field_set.AddField("Account", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.EXACT);
            payment_field_set.AddField("Date", "", false, UploadFieldTypes.DateTypes, "Date", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.EXACT);
            payment_field_set.AddField("Total", "", false, UploadFieldTypes.DecimalTypes, "Decimal", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.EXACT);
            payment_field_set.AddField("Memo", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.OPTIONAL);

            // A default ActionResult is what UploadDocumentAsync also returns on success.
            return new ActionResult();
        }

        /// <summary>
        /// Called by the server to define custom upload fields for this action.
        ///
        /// There is no need to indicate the field types supported by the action or whether users are allowed to enter
        /// arbitrary field names (ie. builtin and custom field names) manually, because that is already defined
        /// with the Upload Fields above.
        /// </summary>
        public async Task<ActionResult> GetCustomUploadFieldsAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields, CancellationToken cancellation_token)
        {
            // No custom fields are offered, so the default result is returned unchanged.
            return new ActionResult();
        }

        /// <summary>Called by the server to upload the specified document with the specified upload field settings.</summary>
        public async Task<ActionResult> UploadDocumentAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings upload_settings, IFieldSet upload_field_set, string document_path, string index_file_path, IDocumentReferenceCollection document_references, CancellationToken cancellation_token)
        {
            // Any exception raised in the steps below is logged and turned into an INTERNAL_ERROR
            // result carrying its message.
            try
            {
                // Gets the company file API client
                var status_code = _connector.GetOrCreateClient(context, connection_settings, client_authorisation, out ApiClient connection, out var interactive_authorisation_required, out var message);
                // Returns before any field is read, passing on the status, the message and whether
                // interactive authorisation is required.
                if (status_code != StatusCodes.Success)
				{
                    return new ActionResult(status_code, message) { InteractiveAuthorisationRequired = interactive_authorisation_required };
                }
                // A null or empty value selects the new-bill path below; any other value is taken
                // as the number of the order to convert.
                var purchase_order_number = upload_field_set.BuiltinFields["Convert Purchase Order To Bill"].Value;
                // Set by whichever path creates the bill, then used to fetch the bill back and to
                // pay it.
                Guid uid = Guid.Empty;

                if (String.IsNullOrEmpty(purchase_order_number))
                {
                    // Normal Purchase Bill so needs all fields
                    // Reads the fields from the upload fields
                    PurchaseInvoice purchase = ReadHeaderFields(context, connection, upload_field_set.BuiltinFields);
                    // When Line Items is ignored, no lines from the upload are added to the
                    // invoice.
                    if (!upload_field_set.BuiltinFieldSets[LINE_ITEMS_FIELD_NAME].IsIgnored)
                    {
                        var line_items = ReadLineItemFields(context, connection, upload_field_set.FieldSets[LINE_ITEMS_FIELD_NAME]);
                        purchase.Items.AddRange(line_items);
                    }
                    // The setting's string is compared case-sensitively against the case labels
                    // below.
                    string upload_bill_type = upload_settings[BILL_TYPE].Value;
                    context.LogDebugMessage(LogLevel.DIAGNOSE, $"Upload Bill Type = {upload_bill_type}");

                    // Upload the purchase invoice
                    bool result = false;
                    // For example, "Service" uploads as BillType.Service, while "service" or any
                    // unknown value falls to the default case. That leaves result false, so the
                    // action returns INTERNAL_ERROR.
                    switch(upload_bill_type)
                    {
                        case "Item":
                            result = connection.UploadPurchaseInvoice(BillType.Item, purchase, out uid, out message);
                            break;
                        case "Miscellaneous":
                            result = connection.UploadPurchaseInvoice(BillType.Miscellaneous, purchase, out uid, out message);
                            break;
                        case "Professional":
                            result = connection.UploadPurchaseInvoice(BillType.Professional, purchase, out uid, out message);
                            break;
                        case "Service":
                            result = connection.UploadPurchaseInvoice(BillType.Service, purchase, out uid, out message);
                            break;
                        default:
                            break;
                    }

                    // Returns before the fetch-back step, so no document references are recorded
                    // for a failed upload.
                    if (!result)
                    {
                        //something bad happened
                        return new ActionResult(StatusCodes.INTERNAL_ERROR, message);
                    }
                }
                else
                {
                    // Converting from an existing order purchase only
                    Action<Bill> update_before_save = (converted_bill) =>
                    {
                        // Runs inside ConvertPurchaseOrderToBill on the converted bill before it
                        // is saved. It receives upload_field_set.Fields and reuses the captured
                        // context and connection.
                        UpdateConvertedBillBeforeSave(context, connection, upload_field_set.Fields, converted_bill);
                    };

                    // The order number is passed as entered. On success uid holds the new bill's
                    // UID, and on failure message explains the error.
                    if (!connection.ConvertPurchaseOrderToBill(purchase_order_number, update_before_save, out uid, out message))
                    {
                        //something bad happened
                        return new ActionResult(StatusCodes.INTERNAL_ERROR, message);
                    }
                }
                // Both paths continue from here with uid set by the successful upload or
                // conversion.
                context.LogDebugMessage(LogLevel.DIAGNOSE, "Attempting to get bill purchase number");

                // Fetch the uploaded invoice back again
                var upload_pi = connection.GetBillByUid(uid, out message);
                // A null result fails the action even though the bill was already created, and no
                // references are recorded.
                if (upload_pi == null)
                {
                    return new ActionResult(StatusCodes.INTERNAL_ERROR, message);
                }
                context.LogDebugMessage(LogLevel.DIAGNOSE, $"Purchase bill number = {upload_pi.Number}");
                // The bill number fills all three value arguments. Both references are added
                // before any payment attempt.
                document_references.Add("BillNumber", "Bill Number", upload_pi.Number, upload_pi.Number, upload_pi.Number, DocumentReferenceTypes.TEXT);
                document_references.Add("BillUid", "Bill UID", uid.ToString(), uid.ToString(), uid.ToString(), DocumentReferenceTypes.TEXT);

                // If the bill is flagged for auto payment - attempt to pay it
                if (upload_settings[PAY_BILL].Checked)
                {
                    // Get the payment details from the fields and then call MYOB to pay the invoice
                    var supplier_field = upload_field_set.BuiltinFields["Supplier"];
                    // Payment needs the Supplier field even on the conversion path, where it is
                    // not otherwise read, so converting an order with Pay Bill checked also
                    // requires Supplier to be mapped.
                    if (String.IsNullOrEmpty(supplier_field.Value))
                    {
                        context.LogDebugMessage(LogLevel.ERROR, "Supplier UID is required to pay bill");
                        return new ActionResult(StatusCodes.INTERNAL_ERROR, "Supplier UID is required to pay bill");
                    }
                    var supplier_uid = StringConverter.ConvertToGuid(supplier_field.Value);
                    context.LogDebugMessage(LogLevel.DIAGNOSE, "Extracting payment field values from upload fields");
                    // The supplier UID comes from the header Supplier field; the Payment set
                    // supplies only the account, date, memo and amount.
                    SupplierPaymentFields payment_fields = ReadPaymentFields(context, upload_field_set.FieldSets[PAYMENT_FIELD_NAME].Fields, supplier_uid);

                    // The bill already exists at this point. A payment failure returns an error
                    // saying so, and nothing here removes the bill.
                    if (!connection.PaySupplierBill(payment_fields, uid, out message))
                    {
                        return new ActionResult(StatusCodes.INTERNAL_ERROR, "Bill uploaded okay, but payment failed with error: " + message);
                    }
                }

                return new ActionResult();
            }
            catch (Exception ex)
            {
                // Only the outer exception is logged, not its inner exceptions.
                context.LogException(LogLevel.DETAILED, ex, recursively: false);

                return new ActionResult(StatusCodes.INTERNAL_ERROR, "UploadDocumentAsync Ex: " + ex.Message);
            }
        }

        /// <summary>
        /// Fields with empty values are skipped, so a blank mapping leaves the value carried over
        /// from the order unchanged. Only Category, Invoice Number, Invoice Date, Comments and
        /// Journal Memo change the bill; every other name hits the default case and is ignored.
        /// </summary>
        private static void UpdateConvertedBillBeforeSave(IContext context, ApiClient connection, IEnumerable<ITargetField> upload_fields, Bill bill)
		{
            foreach(var field in upload_fields)
            {
                if (String.IsNullOrEmpty(field.Value))
                    continue;
                switch (field.Name)
                {
                    default:
                        break;
                    case "Category":
                        context.LogDebugMessage(LogLevel.DIAGNOSE, $"Setting 'Category' = '{field.Value}'");
                        // The Category value must convert to a GUID, which is then wrapped as a
                        // CategoryLink before it is assigned.
                        bill.Category = ApiClient.GuidToLink<CategoryLink>(StringConverter.ConvertToGuid(field.Value));
                        break;
                    case "Invoice Number":
                        context.LogDebugMessage(LogLevel.DIAGNOSE, $"Setting 'SupplierInvoiceNumber' = '{field.Value}'");
                        bill.SupplierInvoiceNumber = field.Value;
                        break;
                    case "Invoice Date":
                        context.LogDebugMessage(LogLevel.DIAGNOSE, $"Setting 'Date' = '{field.Value}'");
                        // Replaces the bill date taken from the order with the converted invoice
                        // date.
                        bill.Date = field.Value.ConvertToDate();
                        break;
                    case "Comments":
                        context.LogDebugMessage(LogLevel.DIAGNOSE, $"Setting 'Comment' = '{field.Value}'");
                        bill.Comment = field.Value;
                        break;
                    case "Journal Memo":
                        bill.JournalMemo = field.Value;
                        break;
                }
            }
		}

        /// <summary>
        /// Starts from a new PurchaseInvoice and sets one property per non-empty field that has a
        /// known name. Properties for skipped or unmapped fields keep the invoice's defaults.
        /// Supplier and Category are converted straight from text to GUIDs. Purchase Order, Freight
        /// Tax Code and Foreign Currency are passed with the connection to UploadHelper, which
        /// supplies their UIDs.
        /// </summary>
        private static PurchaseInvoice ReadHeaderFields(IContext context, ApiClient connection, IEnumerable<ITargetField> upload_fields)
        {
            // Converts upload fields to typed PI fields
            var purchase = new PurchaseInvoice();

            foreach (var field in upload_fields)
            {
                if (String.IsNullOrEmpty(field.Value))
                    continue;
                // Logged before the switch, so names that no case handles still appear in the log.
                context.LogDebugMessage(LogLevel.DIAGNOSE, $"Setting '{field.Name}' = '{field.Value}'");
                switch (field.Name)
                {
                    case "Supplier":
                        purchase.SupplierUID = field.Value.ConvertToGuid();
                        break;
                    case "Category":
                        purchase.CategoryUID = field.Value.ConvertToGuid();
                        break;
                    case "Invoice Number":
                        purchase.InvoiceNumber = field.Value;
                        break;
                    case "Invoice Date":
                        purchase.Date = field.Value.ConvertToDate();
                        break;
                    case "Purchase Order":
                        // Links the new invoice to an order. This differs from "Convert Purchase
                        // Order To Bill", which takes the separate conversion path in
                        // UploadDocumentAsync.
                        purchase.PurchaseOrderUid = UploadHelper.GetPurchaseOrderUidFromFieldValue(context, connection, field.Value);
                        break;
                    case "Comments":
                        purchase.Comments = field.Value;
                        break;
                    case "Journal Memo":
                        purchase.JournalMemo = field.Value;
                        break;
                    case "Net Total":
                        purchase.NetTotal = field.Value.ConvertToCurrency();
                        break;
                    case "Tax Total":
                        purchase.TaxTotal = field.Value.ConvertToCurrency();
                        break;
                    case "Gross Total":
                        purchase.GrossTotal = field.Value.ConvertToCurrency();
                        break;
                    case "Is Tax Inclusive":
                        purchase.IsTaxInclusive = field.Value.ConvertToBoolean();
                        break;
                    case "Freight Total":
                        purchase.FreightTotal = field.Value.ConvertToCurrency();
                        break;
                    case "Freight Tax Code":
                        purchase.FreightTaxCodeUID = UploadHelper.GetTaxCodeUidFromFieldValue(context, connection, field.Value);
                        break;
                    case "Foreign Currency":
                        purchase.ForeignCurrencyUid = UploadHelper.GetCurrencyUidFromFieldValue(context, connection, field.Value);
                        break;
                }
            }

            return purchase;
        }

        /// <summary>
        /// Builds one PurchaseLineItem for each child set that is not ignored and comes from the
        /// Line Item template. Account, Job, Tax Code and Inventory Item are resolved to UIDs
        /// through UploadHelper with the connection. Quantities and discount are converted as
        /// decimals, and amounts as currency.
        /// </summary>
        private static IEnumerable<PurchaseLineItem> ReadLineItemFields(IContext context, ApiClient connection, IFieldSet line_items_set)
        {
            // Converts upload fields to collection of line items...

            context.LogDebugMessage(LogLevel.DIAGNOSE, "Reading line items");

            // Stays empty when no child set qualifies, so the caller's AddRange then adds nothing.
            var line_items = new List<PurchaseLineItem>();

            // NOTE: The order of field sets is not guaranteed
            var ordered_field_sets = line_items_set.FieldSets.OrderBy(field => field.Name, new NaturalComparer());
            foreach (var field_set in ordered_field_sets)
            {
                // An ignored line set adds nothing to the bill.
                if (field_set.IsIgnored)
                {
                    context.LogDebugMessage(LogLevel.DIAGNOSE, $"Skipping '{field_set.Name}', field set is ignored");
                    continue;
                }

                // Only sets created from the template are read. Others are skipped in the else
                // branch below.
                if (field_set.Definition.TemplateName == LINE_ITEM_TEMPLATE_NAME)
                {
                    context.LogDebugMessage(LogLevel.DIAGNOSE, $"Reading line item '{field_set.Name}'");

                    var line_item = new PurchaseLineItem();
                    // Empty values are skipped, so those properties keep the line item's defaults.
                    foreach (var field in field_set.Fields)
                    {
                        if (String.IsNullOrEmpty(field.Value))
                            continue;
                        context.LogDebugMessage(LogLevel.DIAGNOSE, $"Setting '{field.Name}' = '{field.Value}'");
                        switch (field.Name)
                        {
                            case "Description":
                                line_item.Description = field.Value;
                                break;
                            case "Job":
                                line_item.JobUID = UploadHelper.GetJobUidFromFieldValue(context, connection, field.Value);
                                break;
                            case "Tax Code":
                                line_item.TaxCodeUID = UploadHelper.GetTaxCodeUidFromFieldValue(context, connection, field.Value);
                                break;
                            case "Total":
                                line_item.Total = field.Value.ConvertToCurrency();
                                break;
                            case "Account":
                                line_item.AccountUID = UploadHelper.GetAccountUidFromFieldValue(context, connection, field.Value);
                                break;
                            case "Date":
                                line_item.Date = field.Value.ConvertToDate();
                                break;
                            case "Bill Quantity":
                                // Bill Quantity sets Quantity, while Received Quantity sets
                                // ReceivedQuantity separately further down.
                                line_item.Quantity = field.Value.ConvertToDecimal();
                                break;
                            case "Discount percent":
                                line_item.Discount = field.Value.ConvertToDecimal();
                                break;
                            case "Inventory Item":
                                line_item.ItemUID = UploadHelper.GetItemUidFromFieldValue(context, connection, field.Value);
                                break;
                            case "Received Quantity":
                                line_item.ReceivedQuantity = field.Value.ConvertToDecimal();
                                break;
                            case "Unit Price":
                                line_item.UnitPrice = field.Value.ConvertToCurrency();
                                break;
                        }
                    }
                    // Added even when every field was empty or unknown, which yields a line with
                    // default values only.
                    line_items.Add(line_item);
                }
                else
                {
                    // Logged at error level, but reading continues and the bill is still uploaded
                    // without this set.
                    context.LogDebugMessage(LogLevel.ERROR, $"Skipping '{field_set.Name}', field set must derive from template '{LINE_ITEM_TEMPLATE_NAME}'");
                    continue;
                }
            }

            return line_items;
        }

        /// <summary>
        /// The supplier UID is set first from the header field. After that, only Account, Date,
        /// Memo and Total are read; empty values are skipped and unknown names are ignored.
        /// </summary>
        private static SupplierPaymentFields ReadPaymentFields(IContext context, IEnumerable<ITargetField> upload_fields, Guid supplier_uid)
		{
            context.LogDebugMessage(LogLevel.DIAGNOSE, "Reading payment fields");

            var payment_fields = new SupplierPaymentFields();
            payment_fields.SupplierUID = supplier_uid;
            foreach (var field in upload_fields)
            {
                if (String.IsNullOrEmpty(field.Value))
                    continue;
                
                context.LogDebugMessage(LogLevel.DIAGNOSE, $"Setting '{field.Name}' = '{field.Value}'");
                switch (field.Name)
                {
                    case "Account":
                        // Unlike the line item Account, this value is not resolved through
                        // UploadHelper; it must already be a GUID string.
                        payment_fields.AccountUID = field.Value.ConvertToGuid();
                        break;
                    case "Date":
                        payment_fields.Date = field.Value.ConvertToDate();
                        break;
                    case "Memo":
                        payment_fields.Memo = field.Value;
                        break;
                    case "Total":
                        // The Total field supplies the payment Amount and is converted as
                        // currency.
                        payment_fields.Amount = field.Value.ConvertToCurrency();
                        break;
                }
            }

            return payment_fields;
		}
    }
}
