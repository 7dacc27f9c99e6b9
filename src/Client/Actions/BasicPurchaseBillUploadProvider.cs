/*
 * Builds a purchase bill from mapped upload fields, sends it through the connector's ApiClient and
 * can then pay it. SettingDefinitions and the two field methods define the settings and field
 * names. The Bill Type and Pay Bill settings decide which line and payment fields exist, and the
 * reader methods later switch on those same literal names, so both sides must change together.
 * UploadDocument either builds a PurchaseInvoice from header fields plus line items and uploads
 * it, or converts an existing purchase order and overwrites a few header values on it. Line items
 * come from numbered line fields or from a CSV index file. Either way it reloads the bill by UID,
 * records its number and UID as document references and, if Pay Bill is checked, posts a supplier
 * payment against it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;
using MYOB.AccountRight.SDK.Contracts.Version2.Purchase;

using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Data;

using PriraTor.Connectors.Sdk.Common;

using PriraTor.Connectors.MyobAccountRight.Library;
using PriraTor.Connectors.MyobAccountRight.Shared.Upload;
using PriraTor.Connectors.MyobAccountRight.Utils;

namespace PriraTor.Connectors.MyobAccountRight.Client.Actions
{
    /// <summary>
    /// Provides basic purchase bill upload functionality
    /// </summary>
    [ActionDescriptor("PurchaseBillBasic", "Purchase Bill (Basic)")]
    class BasicPurchaseBillUploadProvider : PurchaseBillUploadProviderBase, IUploadDocument
    {
        /// <summary>
        /// Name of the header field that selects the line source. When it is empty, line values
        /// come from the Line fields themselves. When it holds a CSV path, each mapped Line field
        /// holds a column name instead of a value.
        /// </summary>
        const string LINE_ITEMS_INDEX_PATH_FIELD_NAME = "Line Items Index Path";

        /// <summary>
        /// Prefix on every per-line field name. ReadHeaderFields skips any name matching
        /// ^(Line|Payment).*:, so fields named with this prefix never reach the header switch.
        /// </summary>
        const string LINE_FIELD_PREFIX = "Line: ";
        /// <summary>
        /// Bare name, without the prefix, that is compared with LineUploadField.Name. A true value
        /// drops the whole line, not just one field.
        /// </summary>
        const string SKIP_LINE_FIELD_NAME = "Skip Line";

        /// <summary>
        /// Prefix on payment field names. BrowseStaticFieldValue and ReadPaymentFields strip
        /// exactly its length, so "Payment: Total" becomes "Total". Changing this text renames
        /// every payment field that the readers expect.
        /// </summary>
        const string PAYMENT_FIELD_PREFIX = "Payment: ";

        #region member fields
        /// <summary>
        /// Source of the ApiClient. Each browse and upload call asks it through GetOrCreateClient
        /// and returns ConnectorFailed when no client comes back.
        /// </summary>
        readonly Connector _connector;
        #endregion

        #region constructors
        public BasicPurchaseBillUploadProvider(Connector connector)
        {
            _connector = connector;
        }
        #endregion

        #region IActionProvider implementation

        /// <summary>
        /// Sets up the upload settings.
        /// </summary>
        public bool SettingDefinitions(IContext context, ISettings upload_settings)
        {
            // The chosen bill type drives two things: which line fields GetCustomUploadFields
            // adds, and which BillType UploadDocument sends. It is read back through
            // upload_settings[BILL_TYPE].Value and compared with the PurchaseBillTypes constants.
            upload_settings.AddListSetting(BILL_TYPE, "Bill Type",
                                           "Select the bill type to upload to the company file. Use the Auto Populate button to return the required upload fields.", 
                                           ConnectorEditModes.ReadOnlyLabel, PurchaseBillTypes.Professional,
                                           PurchaseBillTypes.All);

            // Read back through .Checked. When set, GetCustomUploadFields adds the four Payment
            // fields and UploadDocument pays the bill after it is stored.
            upload_settings.AddCheckBoxSetting(PAY_BILL, "Pay Bill",
                                               "Check this option to pay the uploaded bill. Use the Auto Populate button to return the required upload fields.",
                                               "true", "false", false);

            return true;
        }
        #endregion

        #region IUploadDocument implementation

        /// <summary>
        /// Gets the upload fields.
        /// </summary>
        public ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set)
        {
            upload_field_set.AvailableFieldTypes = UploadFieldTypes.CommonTypes;
            upload_field_set.AllowArbitraryFieldNameEntry = true;

            // header fields
            upload_field_set.AddField("Supplier", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysRequired, true);
            // ReadHeaderFields and UpdateConvertedBillBeforeSave match these header names
            // literally and case-sensitively. Renaming a field without its matching case means its
            // value is silently never applied.
            upload_field_set.AddField("Category", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.NotApplicable, true);
            upload_field_set.AddField("Invoice Number", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysRequired);
            upload_field_set.AddField("Invoice Date", "", false, UploadFieldTypes.DateTypes, "Date", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysRequired);
            upload_field_set.AddField("Purchase Order", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255);
            // A non-empty value here makes UploadDocument convert that purchase order instead of
            // creating a new bill. On that path only Category, Invoice Number, Invoice Date,
            // Comments, Journal Memo and, for payment, Supplier are read.
            upload_field_set.AddField("Convert Purchase Order To Bill", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.NotApplicable, true);
            upload_field_set.AddField("Net Total", "", false, UploadFieldTypes.CurrencyTypes, "Currency", 0, UploadFieldTypes.STRING_MAX_LENGTH_255);
            upload_field_set.AddField("Tax Total", "", false, UploadFieldTypes.CurrencyTypes, "Currency", 0, UploadFieldTypes.STRING_MAX_LENGTH_255);
            upload_field_set.AddField("Gross Total", "", false, UploadFieldTypes.CurrencyTypes, "Currency", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysRequired);
            upload_field_set.AddField("Is Tax Inclusive", "Y", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysRequired);
            upload_field_set.AddField("Comments", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255);
            upload_field_set.AddField("Journal Memo", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255);
            upload_field_set.AddField("Freight Total", "", false, UploadFieldTypes.CurrencyTypes, "Currency", 0, UploadFieldTypes.STRING_MAX_LENGTH_255);
            upload_field_set.AddField("Freight Tax Code", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.NotApplicable, true);
            upload_field_set.AddField("Foreign Currency", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.NotApplicable, true);
            // Used only by UploadDocument to choose between ReadLineItemsFields and
            // ReadLineItemsFromIndexFile. A whitespace-only value counts as empty.
            upload_field_set.AddField(LINE_ITEMS_INDEX_PATH_FIELD_NAME, "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.NotApplicable, false);
            // Although listed with the header fields, Skip Line carries the line prefix, so it is
            // grouped per line like any other line field. In index-file mode its value is the name
            // of the CSV column holding each row's flag.
            upload_field_set.AddField(LINE_FIELD_PREFIX + SKIP_LINE_FIELD_NAME, "", false, UploadFieldTypes.BooleanTypes, "Boolean", 0, 0);

            // line item fields
            upload_field_set.AddField(LINE_FIELD_PREFIX + "Description", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255);
            // Description and the three line fields that follow are added for every bill type. The
            // type-specific line fields come from GetCustomUploadFields.
            upload_field_set.AddField(LINE_FIELD_PREFIX + "Job", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.NotApplicable, true);
            upload_field_set.AddField(LINE_FIELD_PREFIX + "Tax Code", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysRequired, true);
            upload_field_set.AddField(LINE_FIELD_PREFIX + "Total", "", false, UploadFieldTypes.CurrencyTypes, "Currency", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysRequired);

            return ActionResult.Success;
        }

        public ActionResult GetCustomUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields)
        {
            // Adds fields that depend on the current settings: the line fields for the chosen bill
            // type and, when Pay Bill is checked, the payment fields. Any exception is logged and
            // reported as ConnectorFailed instead of propagating to the caller.
            try
            {
                string bill_type = upload_settings[BILL_TYPE].Value;
                bool pay_bill = upload_settings[PAY_BILL].Checked;

                // A bill type outside the four cases adds no type-specific line fields, but the
                // payment check below still runs.
                switch (bill_type)
                {
                    // Item lines carry an inventory item, quantities, a discount and a unit price
                    // instead of an Account. These names must match the cases in
                    // ReadLineItemsFields and ReadLineItemsFromIndexFile.
                    case PurchaseBillTypes.Item:
                        context.LogDebugMessage(LogLevel.Trace, "Adding item bill line fields");

                        custom_fields.AddField(LINE_FIELD_PREFIX + "Bill Quantity", "", false, UploadFieldTypes.DecimalTypes, "Decimal", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysRequired);
                        custom_fields.AddField(LINE_FIELD_PREFIX + "Discount percent", "", false, UploadFieldTypes.DecimalTypes, "Decimal", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysRequired);
                        custom_fields.AddField(LINE_FIELD_PREFIX + "Inventory Item", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysRequired, true);
                        custom_fields.AddField(LINE_FIELD_PREFIX + "Received Quantity", "", false, UploadFieldTypes.DecimalTypes, "Decimal", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysRequired);
                        custom_fields.AddField(LINE_FIELD_PREFIX + "Unit Price", "", false, UploadFieldTypes.CurrencyTypes, "Currency", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysRequired);

                        break;

                    case PurchaseBillTypes.Miscellaneous:
                        context.LogDebugMessage(LogLevel.Trace, "Adding miscellaneous bill line fields");

                        custom_fields.AddField(LINE_FIELD_PREFIX + "Account", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysRequired, true);
                        break;

                    // Professional is the only type that also adds a per-line Date, which the
                    // readers map to PurchaseLineItem.Date.
                    case PurchaseBillTypes.Professional:
                        context.LogDebugMessage(LogLevel.Trace, "Adding professional bill line fields");

                        custom_fields.AddField(LINE_FIELD_PREFIX + "Account", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysRequired, true);
                        custom_fields.AddField(LINE_FIELD_PREFIX + "Date", "", false, UploadFieldTypes.DateTypes, "Date", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.NotApplicable);
                        break;

                    case PurchaseBillTypes.Service:
                        context.LogDebugMessage(LogLevel.Trace, "Adding service bill line fields");

                        custom_fields.AddField(LINE_FIELD_PREFIX + "Account", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysRequired, true);
                        break;
                }

                // After the prefix is stripped, ReadPaymentFields maps these names onto
                // SupplierPaymentFields: Account to AccountUID, Date to Date, Total to Amount and
                // Memo to Memo.
                if (pay_bill)
                {
                    context.LogDebugMessage(LogLevel.Trace, "Adding payment fields");

                    custom_fields.AddField(PAYMENT_FIELD_PREFIX + "Account", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysRequired, true);
                    custom_fields.AddField(PAYMENT_FIELD_PREFIX + "Date", "", false, UploadFieldTypes.DateTypes, "Date", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysRequired);
                    custom_fields.AddField(PAYMENT_FIELD_PREFIX + "Total", "", false, UploadFieldTypes.DecimalTypes, "Decimal", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.AlwaysRequired);
                    custom_fields.AddField(PAYMENT_FIELD_PREFIX + "Memo", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255);
                }

                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage("GetCustomUploadFields Ex: " + ex.Message);
                return ActionResult.ConnectorFailed;
            }
        }

        /// <summary>
        /// Browses the static values for lookup fields when setting up the upload.
        /// </summary>
        public ActionResult BrowseStaticFieldValue(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, string field_name, ref string field_value)
        {
            // Routes a lookup request to the helper for payment, line or header fields, passing a
            // name with any prefix removed. The chosen value comes back through field_value.
            // Failures are logged and return ConnectorFailed.
            try
            {
                ApiClient api_client;
                // The client is needed before routing because every browse helper receives it to
                // query the company file.
                if (!_connector.GetOrCreateClient(context, connection_settings, out api_client))
                    return ActionResult.ConnectorFailed;

                // The payment prefix is tested before the line test, so a payment field is never
                // handled as a line or header field.
                if (field_name.StartsWith(PAYMENT_FIELD_PREFIX))
                {
                    field_name = field_name.Substring(PAYMENT_FIELD_PREFIX.Length);
                    return BrowsePaymentStaticFieldValue(context, api_client, field_name, ref field_value);
                }
                else if (LineUploadField.IsLineField(field_name)) // handle line items
                {
                    int line_no;
                    string line_field_name;
                    // The line number is discarded, so a line field offers the same lookup values
                    // whichever line it belongs to.
                    LineUploadField.SplitName(field_name, out line_no, out line_field_name);

                    return BrowseLineItemStaticFieldValue(context, api_client, line_field_name, ref field_value);
                }
                else
                {
                    return BrowseHeaderStaticFieldValue(context, api_client, field_name, ref field_value);
                }
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage("BrowseStaticFieldValue Ex: " + ex.Message);
                return ActionResult.ConnectorFailed;
            }
        }

        /// <summary>
        /// Uploads the document to the target location.
        /// </summary>
        public ActionResult UploadDocument(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet upload_field_set, string document_path, string index_file_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info)
        {
            // The whole upload runs inside one try. An exception from reading fields, opening the
            // CSV or any API call is logged and returns ConnectorFailed.
            try
            {
                ApiClient connection;
                if (!_connector.GetOrCreateClient(context, connection_settings, out connection))
                    return ActionResult.ConnectorFailed;

                IFieldsView<ITargetField> upload_fields = upload_field_set.Fields;

                // This field chooses between the two paths below: empty creates a new bill from
                // the fields, non-empty converts that purchase order. Both paths must leave
                // bill_uid set for the lookup that follows.
                string purchase_order_number = upload_fields["Convert Purchase Order To Bill"].Value;
                var bill_uid = Guid.Empty;
                
                // Filled through the out parameter of each API call and shown to the user when
                // that call fails.
                string error = "";
                if (string.IsNullOrEmpty(purchase_order_number)) // create a new bill
                {
                    context.LogDebugMessage(LogLevel.Trace, "Extracting header field values");
                    // The header is read first so that line items can be appended to its Items
                    // list.
                    PurchaseInvoice bill_fields = ReadHeaderFields(context, connection, upload_fields);

                    string path = upload_fields[LINE_ITEMS_INDEX_PATH_FIELD_NAME].Value;
                    // Any non-blank path switches line input to the CSV file. The Line field
                    // values are then column names rather than values.
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        context.LogDebugMessage(LogLevel.Trace, "Extracting invoice line from upload fields");
                        bill_fields.Items.AddRange(ReadLineItemsFields(context, connection, upload_fields));
                    }
                    else
                    {
                        context.LogDebugMessage(LogLevel.Trace, "Extracting invoice line(s) from line items index file");
                        bill_fields.Items.AddRange(ReadLineItemsFromIndexFile(context, connection, upload_fields, path));
                    }

                    var bill_type = upload_settings[BILL_TYPE].Value;
                    context.LogDebugMessage(LogLevel.Trace, $"Upload Bill Type = {bill_type}");

                    var uploaded = false;
                    // If the setting matches none of the four cases, uploaded stays false. The
                    // method then fails, logging error as it stood before any API call.
                    switch (bill_type)
                    {
                        case PurchaseBillTypes.Item:
                            uploaded = connection.UploadPurchaseInvoice(BillType.Item, bill_fields, out bill_uid, out error);
                            break;

                        case PurchaseBillTypes.Miscellaneous:
                            uploaded = connection.UploadPurchaseInvoice(BillType.Miscellaneous, bill_fields, out bill_uid, out error);
                            break;

                        case PurchaseBillTypes.Professional:
                            uploaded = connection.UploadPurchaseInvoice(BillType.Professional, bill_fields, out bill_uid, out error);
                            break;

                        case PurchaseBillTypes.Service:
                            uploaded = connection.UploadPurchaseInvoice(BillType.Service, bill_fields, out bill_uid, out error);
                            break;
                    }

                    if (!uploaded)
                    {
                        context.LogUserErrorMessage(error);
                        return ActionResult.ConnectorFailed;
                    }
                }
                else // convert purchase order to bill
                {
                    // The lambda captures context, connection and upload_fields.
                    // ConvertPurchaseOrderToBill can then hand it the converted Bill so that
                    // UpdateConvertedBillBeforeSave overwrites selected header values on it.
                    Action<Bill> update_handler = (Bill converted_bill) =>
                    {
                        UpdateConvertedBillBeforeSave(context, connection, upload_fields, converted_bill);
                    };

                    if (!connection.ConvertPurchaseOrderToBill(purchase_order_number, update_handler, out bill_uid, out error))
                    {
                        context.LogUserErrorMessage(error);
                        return ActionResult.ConnectorFailed;
                    }
                }

                context.LogDebugMessage(LogLevel.Trace, "Attempting to get bill purchase number");
                // The bill is reloaded by UID on both paths because the upload and conversion
                // calls give back only a UID and an error, not the bill number needed for the
                // reference.
                Bill bill = connection.GetBillByUid(bill_uid, out error);
                if (bill == null)
                {
                    context.LogUserErrorMessage(error);
                    return ActionResult.ConnectorFailed;
                }
                context.LogDebugMessage(LogLevel.Trace, $"Purchase bill number = {bill.Number}");

                // Both references are added before any payment is tried. If payment fails, they
                // stay in document_references even though the method returns ConnectorFailed.
                document_references.Add("BillNumber", "Bill Number", bill.Number, bill.Number, bill.Number, DocumentReferenceTypes.Default);
                document_references.Add("BillUid", "Bill UID", bill_uid.ToString(), bill_uid.ToString(), bill_uid.ToString(), DocumentReferenceTypes.GUID);

                // pay the bill?
                if (upload_settings[PAY_BILL].Checked)
                {
                    // Supplier is needed even on the purchase-order path, where it is otherwise
                    // unused, because the payment takes the supplier UID from this field.
                    string supplier_value = upload_fields["Supplier"].Value;
                    if (string.IsNullOrEmpty(supplier_value))
                    {
                        context.LogDebugMessage(LogLevel.Debug, "Supplier UID is required to pay bill");
                        context.LogUserErrorMessage("Supplier UID is required to pay bill");
                        return ActionResult.ConnectorFailed;
                    }

                    // The value goes straight through ConvertToGuid with no name lookup through
                    // UploadHelper, so it must already be GUID text.
                    Guid supplier_uid = supplier_value.ConvertToGuid();

                    // This filter ignores case, and ReadPaymentFields strips a fixed number of
                    // characters. So "payment: Date" becomes "Date" just as "Payment: Date" does.
                    IEnumerable<ITargetField> prefixed_fields = upload_fields.Where(f => f.Name.StartsWith(PAYMENT_FIELD_PREFIX, StringComparison.InvariantCultureIgnoreCase));

                    context.LogDebugMessage(LogLevel.Trace, "Extracting payment field values from upload fields");
                    SupplierPaymentFields payment_fields = ReadPaymentFields(context, prefixed_fields, supplier_uid);

                    // Payment targets bill_uid from whichever path ran, so a converted purchase
                    // order is paid the same way as a new bill.
                    if (!connection.PaySupplierBill(payment_fields, bill_uid, out error))
                    {
                        context.LogUserErrorMessage("Bill uploaded okay, but payment failed with error: " + error);
                        return ActionResult.ConnectorFailed;
                    }
                }

                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage("UploadDocument Ex: " + ex.Message);
                return ActionResult.ConnectorFailed;
            }
        }
        #endregion

        /// <summary>
        /// Overwrites five header values on a bill converted from a purchase order: Category,
        /// Invoice Number, Invoice Date, Comments and Journal Memo. Empty fields are skipped and
        /// keep whatever the conversion produced. Totals, supplier, tax settings and line fields
        /// are ignored on this path.
        /// </summary>
        private static void UpdateConvertedBillBeforeSave(IContext context, ApiClient connection, IEnumerable<ITargetField> upload_fields, Bill bill)
        {
            foreach (ITargetField field in upload_fields)
            {
                if (string.IsNullOrEmpty(field.Value))
                {
                    continue;
                }

                switch (field.Name)
                {
                    case "Category":
                        context.LogDebugMessage(LogLevel.Trace, "Setting 'Category' = '" + field.Value + "'");
                        // On a Bill, Category is a link object, so the GUID is wrapped through
                        // ApiClient.GuidToLink rather than stored as a UID as ReadHeaderFields
                        // does.
                        bill.Category = ApiClient.GuidToLink<CategoryLink>(field.Value.ConvertToGuid());
                        break;

                    case "Invoice Number":
                        context.LogDebugMessage(LogLevel.Trace, "Setting 'SupplierInvoiceNumber' = '" + field.Value + "'");
                        bill.SupplierInvoiceNumber = field.Value;
                        break;

                    case "Invoice Date":
                        context.LogDebugMessage(LogLevel.Trace, "Setting 'Date' = '" + field.Value + "'");
                        bill.Date = field.Value.ConvertToDate();
                        break;

                    case "Comments":
                        context.LogDebugMessage(LogLevel.Trace, "Setting 'Comment' = '" + field.Value + "'");
                        bill.Comment = field.Value;
                        break;

                    case "Journal Memo":
                        bill.JournalMemo = field.Value;
                        break;
                }
            }
        }

        /// <summary>
        /// Reads the header field values.
        /// </summary>
        static PurchaseInvoice ReadHeaderFields(IContext context, ApiClient connection, IEnumerable<ITargetField> upload_fields)
        {
            // Builds a PurchaseInvoice from header fields only, ignoring names that have no case.
            // Purchase order, freight tax code and currency are resolved through UploadHelper with
            // the connection. Supplier and Category go through ConvertToGuid.
            var result = new PurchaseInvoice();

            // Ignoring case, this matches any name that starts with Line or Payment and has a
            // colon later on. "Line: Total" and "Payment: Date" are skipped. "Line Items Index
            // Path" has no colon, so it passes but matches no case.
            var rx = new Regex(@"^(Line|Payment).*:", RegexOptions.IgnoreCase);

            foreach (ITargetField field in upload_fields)
            {
                // An empty value leaves the PurchaseInvoice property at its default rather than
                // overwriting it.
                if (rx.IsMatch(field.Name) || string.IsNullOrEmpty(field.Value))
                    continue;

                context.LogDebugMessage(LogLevel.Trace, "Setting '" + field.Name + "' = '" + field.Value + "'");
                switch (field.Name)
                {
                    case "Supplier":
                        result.SupplierUID = field.Value.ConvertToGuid();
                        break;

                    case "Category":
                        result.CategoryUID = field.Value.ConvertToGuid();
                        break;

                    case "Invoice Number":
                        result.InvoiceNumber = field.Value;
                        break;

                    case "Invoice Date":
                        result.Date = field.Value.ConvertToDate();
                        break;

                    case "Purchase Order":
                        result.PurchaseOrderUid = UploadHelper.GetPurchaseOrderUidFromFieldValue(context, connection, field.Value);
                        break;

                    case "Comments":
                        result.Comments = field.Value;
                        break;

                    case "Journal Memo":
                        result.JournalMemo = field.Value;
                        break;

                    case "Net Total":
                        result.NetTotal = field.Value.ConvertToCurrency();
                        break;

                    case "Tax Total":
                        result.TaxTotal = field.Value.ConvertToCurrency();
                        break;

                    case "Gross Total":
                        result.GrossTotal = field.Value.ConvertToCurrency();
                        break;

                    case "Is Tax Inclusive":
                        result.IsTaxInclusive = field.Value.ConvertToBoolean();
                        break;

                    case "Freight Total":
                        result.FreightTotal = field.Value.ConvertToCurrency();
                        break;

                    case "Freight Tax Code":
                        result.FreightTaxCodeUID = UploadHelper.GetTaxCodeUidFromFieldValue(context, connection, field.Value);
                        break;

                    case "Foreign Currency":
                        result.ForeignCurrencyUid = UploadHelper.GetCurrencyUidFromFieldValue(context, connection, field.Value);
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the line items fields.
        /// </summary>
        static IEnumerable<PurchaseLineItem> ReadLineItemsFields(IContext context, ApiClient connection, IEnumerable<ITargetField> upload_fields)
        {
            // Builds one PurchaseLineItem for each distinct line number among the Line fields, in
            // ascending line-number order.
            var result = new List<PurchaseLineItem>();

            var lines = upload_fields
                .Where(field => LineUploadField.IsLineField(field))
                .Select(field => new LineUploadField(field))
                .GroupBy(field => field.LineNo)
                .OrderBy(group => group.Key)
                .ToList();

            int line_number = 0;
            foreach (var line in lines)
            {
                line_number++;
                // get values we need to check first
                var skip_field_value = line.FirstOrDefault(field => field.Name == SKIP_LINE_FIELD_NAME)?.Value;
                if (!string.IsNullOrEmpty(skip_field_value))
                {
                    var should_skip_line = skip_field_value.ConvertToBoolean();
                    if (should_skip_line)
                    {
                        context.LogDebugMessage(LogLevel.Trace, $"Skipping line #{line_number}");
                        continue;
                    }
                }
                context.LogDebugMessage(LogLevel.Trace, $"Processing line #{line_number}");

                var upload_line = new PurchaseLineItem();
                // Empty fields leave their property unset. A line whose fields are all empty is
                // still added as an item with default values.
                foreach (LineUploadField item in line)
                {
                    if (string.IsNullOrEmpty(item.Value))
                        continue;

                    context.LogDebugMessage(LogLevel.Trace, "Setting '" + item.Name + "' = '" + item.Value + "'");
                    // These cases cover the built-in line fields and the custom fields of every
                    // bill type, so one switch serves all four types. Names not listed are
                    // ignored.
                    switch (item.Name)
                    {
                        case "Description":
                            upload_line.Description = item.Value;
                            break;

                        case "Job":
                            upload_line.JobUID = UploadHelper.GetJobUidFromFieldValue(context, connection, item.Value);
                            break;

                        case "Tax Code":
                            upload_line.TaxCodeUID = UploadHelper.GetTaxCodeUidFromFieldValue(context, connection, item.Value);
                            break;

                        case "Total":
                            upload_line.Total = item.Value.ConvertToCurrency();
                            break;

                        case "Account":
                            upload_line.AccountUID = UploadHelper.GetAccountUidFromFieldValue(context, connection, item.Value);
                            break;

                        case "Date":
                            upload_line.Date = item.Value.ConvertToDate();
                            break;

                        case "Bill Quantity":
                            upload_line.Quantity = item.Value.ConvertToDecimal();
                            break;

                        case "Discount percent":
                            upload_line.Discount = item.Value.ConvertToDecimal();
                            break;

                        case "Inventory Item":
                            upload_line.ItemUID = UploadHelper.GetItemUidFromFieldValue(context, connection, item.Value);
                            break;

                        case "Received Quantity":
                            upload_line.ReceivedQuantity = item.Value.ConvertToDecimal();
                            break;

                        case "Unit Price":
                            upload_line.UnitPrice = item.Value.ConvertToCurrency();
                            break;
                    }
                }
                result.Add(upload_line);
            }

            return result;
        }

        static IEnumerable<PurchaseLineItem> ReadLineItemsFromIndexFile(IContext context, ApiClient connection, IEnumerable<ITargetField> upload_fields, string index_file_path)
        {
            // Reads line items from a CSV index file. Each non-empty Line field's value names a
            // column, and every data row becomes one PurchaseLineItem built from the cells in
            // those columns.
            var result = new List<PurchaseLineItem>();

            // load the CSV
            var csv = CsvReader.Open(index_file_path, hasHeader: true, skipBlankLines: true, trimSpaces: true, logger: context);
            // LineCount includes the header row. A header plus two data rows gives 3, and the loop
            // below reads rows 1 and 2. A header-only file gives 1 and throws, which
            // UploadDocument reports as ConnectorFailed.
            if (csv.LineCount <= 1) // if no header and one line we have nothing to process
            {
                throw new Exception("CSV processing requires a header row and at least 1 line data row");
            }

            // This query is not materialised, so each FirstOrDefault and foreach below reruns the
            // filter over upload_fields. Line fields with empty mappings are dropped here and
            // never read a column.
            var file_fields = upload_fields
                .Where(field => LineUploadField.IsLineField(field) && !string.IsNullOrEmpty(field.Value))
                .Select(field => new LineUploadField(field));

            // process the data
            for (int line_number = 1; line_number < csv.LineCount; line_number++) // skip header
            {
                // Row 0 is the header, so the loop index starts at 1 and also serves as the logged
                // line number.
                CsvLineData line = csv[line_number];

                // get values we need to check first
                var skip_field_value = file_fields.FirstOrDefault(field => field.Name == SKIP_LINE_FIELD_NAME)?.Value;
                // The Skip Line mapping is a column name, so the flag is read per row. For
                // example, Skip Line mapped to "Ignore" drops each row whose Ignore cell converts
                // to true.
                if (!string.IsNullOrEmpty(skip_field_value) && line.GetColumnValue(skip_field_value).ConvertToBoolean())
                {
                    context.LogDebugMessage(LogLevel.Trace, $"Skipping line #{line_number}");
                    continue;
                }
                context.LogDebugMessage(LogLevel.Trace, $"Processing line #{line_number}");

                var upload_line = new PurchaseLineItem();
                
                foreach (LineUploadField field in file_fields)
                {
                    // field.Value is the mapped column name, and this row's cell is what gets
                    // converted. An empty cell leaves the property unset for this row only.
                    string field_value = line.GetColumnValue(field.Value);
                    if (string.IsNullOrEmpty(field_value))
                        continue;

                    context.LogDebugMessage(LogLevel.Trace, "Setting '" + field.Name + "' = '" + field_value + "'");
                    // Same name-to-property mapping as ReadLineItemsFields. A case added to one
                    // switch must be added to the other, or that field works in only one input
                    // mode.
                    switch (field.Name)
                    {
                        case "Description":
                            upload_line.Description = field_value;
                            break;

                        case "Job":
                            upload_line.JobUID = UploadHelper.GetJobUidFromFieldValue(context, connection, field_value);
                            break;

                        case "Tax Code":
                            upload_line.TaxCodeUID = UploadHelper.GetTaxCodeUidFromFieldValue(context, connection, field_value);
                            break;

                        case "Total":
                            upload_line.Total = field_value.ConvertToCurrency();
                            break;

                        case "Account":
                            upload_line.AccountUID = UploadHelper.GetAccountUidFromFieldValue(context, connection, field_value);
                            break;

                        case "Date":
                            upload_line.Date = field_value.ConvertToDate();
                            break;

                        case "Bill Quantity":
                            upload_line.Quantity = field_value.ConvertToDecimal();
                            break;

                        case "Discount percent":
                            upload_line.Discount = field_value.ConvertToDecimal();
                            break;

                        case "Inventory Item":
                            upload_line.ItemUID = UploadHelper.GetItemUidFromFieldValue(context, connection, field_value);
                            break;

                        case "Received Quantity":
                            upload_line.ReceivedQuantity = field_value.ConvertToDecimal();
                            break;

                        case "Unit Price":
                            upload_line.UnitPrice = field_value.ConvertToCurrency();
                            break;
                    }
                }
                result.Add(upload_line);
            }

            // Returned as an array copy of the list built above.
            return result.ToArray();
        }

        /// <summary>
        /// Reads the payment field values.
        /// </summary>
        static SupplierPaymentFields ReadPaymentFields(IContext context, IEnumerable<ITargetField> upload_fields, Guid supplier_uid)
        {
            // Builds the payment from the Payment-prefixed fields that UploadDocument has already
            // filtered. The supplier comes from the caller, not from a field.
            var result = new SupplierPaymentFields();

            result.SupplierUID = supplier_uid;

            foreach (ITargetField field in upload_fields)
            {
                if (string.IsNullOrEmpty(field.Value))
                    continue;

                // Every field passed in starts with the prefix, so cutting its length leaves the
                // bare name. For example, "Payment: Memo" becomes "Memo".
                string name = field.Name.Substring(PAYMENT_FIELD_PREFIX.Length);

                context.LogDebugMessage(LogLevel.Trace, "Setting '" + name + "' = '" + field.Value + "'");
                switch (name)
                {
                    case "Account":
                        // The account must be GUID text here, because it is not resolved through
                        // UploadHelper as line accounts are.
                        result.AccountUID = field.Value.ConvertToGuid();
                        break;

                    case "Date":
                        result.Date = field.Value.ConvertToDate();
                        break;

                    case "Memo":
                        result.Memo = field.Value;
                        break;

                    // The Total field fills Amount, converted as a currency value.
                    case "Total":
                        result.Amount = field.Value.ConvertToCurrency();
                        break;
                }
            }

            return result;
        }
    }
}
