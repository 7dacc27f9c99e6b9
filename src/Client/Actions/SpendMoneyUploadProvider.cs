/*
 * Defines a "Spend Money" upload action that builds and inserts a spend-money transaction from
 * mapped field values. GetBuiltinUploadFields declares the header fields and a repeatable "Lines"
 * field set whose children come from a "Line" template. BrowseStaticFieldValue fills single field
 * values from search forms or option lists. UploadDocument reads the header fields into a
 * SpendMoneyTxn, turns each accepted line field set into a SpendMoneyTxnLine, and inserts the
 * result through the API client. All three methods match fields by the constants in
 * HeaderFieldNames and LineFieldNames and check for the "Line" template name, so these names must
 * stay the same across all three. Browse and upload each get their ApiClient from the connector on
 * every call rather than keeping one in the provider.
 */
namespace PriraTor.Connectors.MyobAccountRight.Client.Actions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Forms;
    using Sdk.Client;
    using Sdk.Client.Actions;
    using Sdk.Client.Actions.Upload;
    using Sdk.Common;
    using Sdk.Core;
    using MYOB.AccountRight.SDK.Contracts.Version2.Banking;
    using MYOB.AccountRight.SDK.Contracts.Version2.Contact;
    using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;
    using MYOB.AccountRight.SDK.Contracts.Version2.Purchase;
    using MYOB.AccountRight.SDK.Contracts.Version2.Sale;
    using Forms;
    using Library;
    using OData;
    using Shared.Upload;
    using Utils;

    /// <summary>
    /// The descriptor pairs the identifier "SpendMoney" with the label "Spend Money" for this
    /// provider.
    /// </summary>
    [ActionDescriptor("SpendMoney", "Spend Money")]
    internal class SpendMoneyUploadProvider : IUploadDocument
    {
        /// <summary>
        /// Source of the ApiClient; browse and upload both call GetOrCreateClient on it each time
        /// instead of caching a client in this class.
        /// </summary>
        private readonly Connector _connector;

        #region Constructors

        /// <summary>
        /// No null check is made here; a null connector shows up only when browse or upload calls
        /// GetOrCreateClient inside its try block, where the exception is logged and Error is
        /// returned.
        /// </summary>
        public SpendMoneyUploadProvider(Connector connector)
        {
            _connector = connector;
        }

        #endregion

        #region IActionProvider Members

        /// <summary>
        /// Returns true without reading or changing upload_settings; this action declares no
        /// settings of its own.
        /// </summary>
        public bool SettingDefinitions(IContext context, ISettings upload_settings)
        {
            return true;
        }

        #endregion

        #region IUploadDocument Members

        /// <summary>
        /// Builds the whole field tree for the action: the header fields on the root set, then a
        /// "Lines" set with a "Line" template and one starting instance. Every name added here is a
        /// key that UploadDocument and BrowseStaticFieldValue switch on.
        /// </summary>
        public ActionResult GetBuiltinUploadFields(IContext context,
                                                   ISettings connection_settings,
                                                   ISettings upload_settings,
                                                   IFieldSetDefinition upload_field_set)
        {
            // Arbitrary field names are switched off, so only the names declared below can be
            // mapped. This matters because UploadDocument silently ignores any name its switches
            // don't know.
            upload_field_set.AvailableFieldTypes = UploadFieldTypes.CommonTypes;
            upload_field_set.AllowArbitraryFieldNameEntry = false;

            //---------- Header --------------

            // Required Fields

            upload_field_set.AddField(HeaderFieldNames.PayFrom,
                                      "",
                                      false,
                                      UploadFieldTypes.StringTypes,
                                      UploadFieldTypes.String,
                                      0,
                                      UploadFieldTypes.STRING_MAX_LENGTH_255,
                                      ValueRequiredTypes.EmptyValueFails,
                                      true);

            // Account is required (EmptyValueFails). At upload its text goes through
            // UploadHelper.GetAccountUidFromFieldValue with the live connection, so the UID string
            // written by the browse form is one value it receives.
            upload_field_set.AddField(HeaderFieldNames.Account,
                                      "",
                                      false,
                                      UploadFieldTypes.StringTypes,
                                      UploadFieldTypes.String,
                                      0,
                                      UploadFieldTypes.STRING_MAX_LENGTH_255,
                                      ValueRequiredTypes.EmptyValueFails,
                                      true);

            // Optional Fields

            upload_field_set.AddField(HeaderFieldNames.Category,
                                      "",
                                      false,
                                      UploadFieldTypes.StringTypes,
                                      UploadFieldTypes.String,
                                      0,
                                      UploadFieldTypes.STRING_MAX_LENGTH_255,
                                      ValueRequiredTypes.None,
                                      true);

            // Declared as a string, but UploadDocument parses it with ConvertToBoolean before
            // setting ChequePrinted.
            upload_field_set.AddField(HeaderFieldNames.ChequePrinted,
                                      "",
                                      false,
                                      UploadFieldTypes.StringTypes,
                                      UploadFieldTypes.String,
                                      0,
                                      UploadFieldTypes.STRING_MAX_LENGTH_255,
                                      ValueRequiredTypes.None,
                                      false);

            // UploadDocument parses Contact directly with ConvertToGuid and does no lookup. The
            // value must therefore be GUID text, which is the form the customer search writes.
            upload_field_set.AddField(HeaderFieldNames.Contact,
                                      "",
                                      false,
                                      UploadFieldTypes.StringTypes,
                                      UploadFieldTypes.String,
                                      0,
                                      UploadFieldTypes.STRING_MAX_LENGTH_255,
                                      ValueRequiredTypes.None,
                                      true);

            // Date is the only header field declared with the date types, and it uses
            // EmptyValueFails. UploadDocument converts it with ConvertToDate.
            upload_field_set.AddField(HeaderFieldNames.Date,
                                      "",
                                      false,
                                      UploadFieldTypes.DateTypes,
                                      UploadFieldTypes.Date,
                                      0,
                                      UploadFieldTypes.STRING_MAX_LENGTH_255,
                                      ValueRequiredTypes.EmptyValueFails,
                                      false);

            // The text is turned into a DocumentAction with EnumUtil.GetValue at upload. The
            // browse list offers the GetDescription text of each enum value for this field.
            upload_field_set.AddField(HeaderFieldNames.DeliveryStatus,
                                      "",
                                      false,
                                      UploadFieldTypes.StringTypes,
                                      UploadFieldTypes.String,
                                      0,
                                      UploadFieldTypes.STRING_MAX_LENGTH_255,
                                      ValueRequiredTypes.None,
                                      false);

            // Like Cheque Printed, this is a string field that becomes a bool through
            // ConvertToBoolean.
            upload_field_set.AddField(HeaderFieldNames.IsTaxInclusive,
                                      "",
                                      false,
                                      UploadFieldTypes.StringTypes,
                                      UploadFieldTypes.String,
                                      0,
                                      UploadFieldTypes.STRING_MAX_LENGTH_255,
                                      ValueRequiredTypes.None,
                                      false);

            // Memo is declared with EmptyValueFails, the same required mode used for Pay From,
            // Account and Date. At upload it is copied into transaction.Memo unchanged.
            upload_field_set.AddField(HeaderFieldNames.Memo,
                                      "",
                                      false,
                                      UploadFieldTypes.StringTypes,
                                      UploadFieldTypes.String,
                                      0,
                                      UploadFieldTypes.STRING_MAX_LENGTH_255,
                                      ValueRequiredTypes.EmptyValueFails,
                                      false);

            // Copied verbatim into PaymentNumber; there is no lookup or conversion.
            upload_field_set.AddField(HeaderFieldNames.PaymentNumber,
                                      "",
                                      false,
                                      UploadFieldTypes.StringTypes,
                                      UploadFieldTypes.String,
                                      0,
                                      UploadFieldTypes.STRING_MAX_LENGTH_255,
                                      ValueRequiredTypes.None,
                                      true);

            // Copied verbatim into PayeeAddress.
            upload_field_set.AddField(HeaderFieldNames.PayeeAddress,
                                      "",
                                      false,
                                      UploadFieldTypes.StringTypes,
                                      UploadFieldTypes.String,
                                      0,
                                      UploadFieldTypes.STRING_MAX_LENGTH_255,
                                      ValueRequiredTypes.None,
                                      false);

            // The three statement fields that follow are all plain strings copied verbatim onto
            // the transaction.
            upload_field_set.AddField(HeaderFieldNames.StatementReference,
                                      "",
                                      false,
                                      UploadFieldTypes.StringTypes,
                                      UploadFieldTypes.String,
                                      0,
                                      UploadFieldTypes.STRING_MAX_LENGTH_255,
                                      ValueRequiredTypes.None,
                                      false);

            upload_field_set.AddField(HeaderFieldNames.StatementCode,
                                      "",
                                      false,
                                      UploadFieldTypes.StringTypes,
                                      UploadFieldTypes.String,
                                      0,
                                      UploadFieldTypes.STRING_MAX_LENGTH_255,
                                      ValueRequiredTypes.None,
                                      false);

            // This field is declared under the exact text of StatementParticulars, which has no
            // space, unlike the other multi-word names.
            upload_field_set.AddField(HeaderFieldNames.StatementParticulars,
                                      "",
                                      false,
                                      UploadFieldTypes.StringTypes,
                                      UploadFieldTypes.String,
                                      0,
                                      UploadFieldTypes.STRING_MAX_LENGTH_255,
                                      ValueRequiredTypes.None,
                                      false);


            //---------- Lines --------------

            // "Line" - multiple: up to unlimited

            var lines = upload_field_set.AddFieldSet(HeaderFieldNames.Lines,
                                                     UploadFieldTypes.CommonTypes,
                                                     true,
                                                     ValueRequiredTypes.EmptyValueFails);

            // The template name "Line" is what BrowseStaticFieldValue and UploadDocument test
            // through Definition.TemplateName. If you rename it here, both of those checks must
            // change too.
            var line = lines.Templates.AddFieldSet("Line", UploadFieldTypes.CommonTypes);

            // Line Account is resolved at upload through the same UploadHelper account lookup as
            // the header Account. Its max-length argument is 0, where the other string fields pass
            // STRING_MAX_LENGTH_255.
            line.AddField(LineFieldNames.Account,
                          "",
                          false,
                          UploadFieldTypes.StringTypes,
                          UploadFieldTypes.String,
                          0,
                          0,
                          ValueRequiredTypes.None,
                          true);

            // Amount is the only decimal field. UploadDocument converts it with ConvertToCurrency.
            line.AddField(LineFieldNames.Amount,
                          "",
                          false,
                          UploadFieldTypes.DecimalTypes,
                          UploadFieldTypes.Decimal,
                          0,
                          UploadFieldTypes.STRING_MAX_LENGTH_255,
                          ValueRequiredTypes.None,
                          false);

            // Job text is resolved to a UID at upload by UploadHelper.GetJobUidFromFieldValue
            // using the connection.
            line.AddField(LineFieldNames.Job,
                          "",
                          false,
                          UploadFieldTypes.StringTypes,
                          UploadFieldTypes.String,
                          0,
                          UploadFieldTypes.STRING_MAX_LENGTH_255,
                          ValueRequiredTypes.None,
                          true);

            // Optional Fields

            line.AddField(LineFieldNames.Memo,
                          "",
                          false,
                          UploadFieldTypes.StringTypes,
                          UploadFieldTypes.String,
                          0,
                          UploadFieldTypes.STRING_MAX_LENGTH_255,
                          ValueRequiredTypes.EmptyValueFails,
                          false);

            // Add a tax code optional line that requires a value if it exists
            line.AddField(LineFieldNames.TaxCode,
                          "",
                          false,
                          UploadFieldTypes.StringTypes,
                          UploadFieldTypes.String,
                          0,
                          UploadFieldTypes.STRING_MAX_LENGTH_255,
                          ValueRequiredTypes.EmptyValueFails,
                          true);


            // Creates the first concrete instance, "Line[1]", from the template, so a new mapping
            // starts with one line. Its name sorts with later "Line[n]" sets when UploadDocument
            // orders the lines.
            lines.AddFieldSet("Line[1]", line, ValueRequiredTypes.EmptyValueFails);

            // Returns Intercepted, the same result that the browse and upload paths return on
            // success, rather than Ok.
            return ActionResult.Intercepted;
        }

        /// <summary>
        /// There are no custom fields for this action. It returns Ok and leaves custom_fields and
        /// current_field_set untouched.
        /// </summary>
        public ActionResult GetCustomUploadFields(IContext context, ISettings connection_settings,
                                                  ISettings upload_settings, IFieldSet current_field_set,
                                                  ICustomFields custom_fields)
        {
            return ActionResult.Ok;
        }

        /// <summary>
        /// Fills field_value for one field from an interactive picker. Header fields are handled
        /// when current_field_set is the root, and line fields when it was made from the "Line"
        /// template. Search forms write the chosen record's UID as text and return Intercepted;
        /// enum lists return whatever the choose-from-list form returns.
        /// </summary>
        public ActionResult BrowseStaticFieldValue(IContext context, ISettings connection_settings,
                                                   ISettings upload_settings, IFieldSet current_field_set,
                                                   string field_name, ref string field_value)
        {
            try
            {
                ApiClient connection;

                // On failure it returns Error without logging anything here, so any message must
                // come from GetOrCreateClient.
                if (!_connector.GetOrCreateClient(context, connection_settings, out connection))
                {
                    return ActionResult.Error;
                }

                // Header fields live directly on the root set, which is matched by reference. This
                // keeps the header "Account" and the line "Account" apart, since both have the
                // same name text.
                if (ReferenceEquals(current_field_set, current_field_set.Root))
                {
                    switch (field_name)
                    {
                        #region Account

                        // Opens a modal account search. Each query calls GetAccounts with the
                        // query text and the form's refresh flag, and ServerAllowsToLowerMethod is
                        // passed through from the connection.
                        case HeaderFieldNames.Account:
                            {
                                using (var form = new AccountSearch_Form())
                                {
                                    Account result = null;
                                    context.LogDebugMessage(LogLevel.Standard, "Displaying search form for account lookup");

                                    if (form.ShowDialog(context, null, context.OwnerWindow, "Search for Account",
                                                        (query, refresh) => connection.GetAccounts(query.Text, false, refresh),
                                                        false, connection.ServerAllowsToLowerMethod, null, out result) == DialogResult.OK)
                                    {
                                        // Guid.ToString() gives the standard hyphenated
                                        // 36-character form. This is the text UploadDocument later
                                        // hands to the account lookup.
                                        field_value = result.UID.ToString();

                                        return ActionResult.Intercepted;
                                    }
                                }
                            }
                            // Reached when the dialog is not confirmed. The method then falls
                            // through to Ok and field_value keeps its previous content.
                            break;

                        #endregion

                        #region Category

                        // The category search follows the same pattern, using GetCategories. At
                        // upload the stored UID is read back with ConvertToGuid.
                        case HeaderFieldNames.Category:
                            {
                                using (var form = new CategorySearch_Form())
                                {
                                    Category result = null;
                                    context.LogDebugMessage(LogLevel.Standard, "Displaying search form for category lookup");

                                    if (form.ShowDialog(context, null, context.OwnerWindow, "Search for Category",
                                                        (query, refresh) => connection.GetCategories(query.Text, false, refresh),
                                                        false, connection.ServerAllowsToLowerMethod, null, out result) == DialogResult.OK)
                                    {
                                        // The UID text written here must parse as a GUID, because
                                        // UploadDocument puts Category straight into a
                                        // CategoryLink through ConvertToGuid.
                                        field_value = result.UID.ToString();

                                        return ActionResult.Intercepted;
                                    }
                                }
                            }
                            break;

                        #endregion

                        #region Customer

                        // The Contact field searches customers only (GetCustomers, result typed
                        // Customer). At upload the UID goes into a CardLink.
                        case HeaderFieldNames.Contact:
                            {
                                using (var form = new ContactSearch_Form())
                                {
                                    Customer result = null;
                                    context.LogDebugMessage(LogLevel.Standard, "Displaying search form for customer lookup");

                                    if (form.ShowDialog(context, null, context.OwnerWindow, "Search for Customer",
                                                        (query, refresh) => connection.GetCustomers(query.Text, false, refresh),
                                                        false, connection.ServerAllowsToLowerMethod, null, out result) == DialogResult.OK)
                                    {
                                        field_value = result.UID.ToString();

                                        return ActionResult.Intercepted;
                                    }
                                }
                            }
                            break;

                        #endregion

                        #region Delivery Status

                        // This case returns the choose-from-list result directly, whether or not a
                        // choice was made, instead of breaking to Ok. The current field_value is
                        // passed in as the starting value, and the chosen text is written back
                        // through out.
                        case HeaderFieldNames.DeliveryStatus:
                            {
                                // Lists the GetDescription text of every DocumentAction value, in
                                // enum order. UploadDocument feeds the stored text to
                                // EnumUtil.GetValue<DocumentAction>, so the text chosen here is
                                // exactly what that call receives.
                                var items = Enum.GetValues(typeof(DocumentAction)).Cast<DocumentAction>().Select(i => i.GetDescription());

                                context.LogDebugMessage(LogLevel.Standard, "Displaying list of Delivery Status options");
                                return context.FormTools.ShowChooseFromListForm("Delivery Status", "", items, field_value, out field_value, "", context.OwnerWindow);
                            }

                        #endregion

                        #region Pay From

                        case HeaderFieldNames.PayFrom:
                            {
                                // Works the same way as Delivery Status, but over the PayFrom
                                // enum. At upload the text is read back with
                                // EnumUtil.GetValue<PayFrom>.
                                var items = Enum.GetValues(typeof(PayFrom)).Cast<PayFrom>().Select(i => i.GetDescription());

                                context.LogDebugMessage(LogLevel.Standard, "Displaying list of Pay From options");
                                return context.FormTools.ShowChooseFromListForm("Pay From", "", items, field_value, out field_value, "", context.OwnerWindow);
                            }

                        #endregion
                    }
                }
                else if (current_field_set.Definition.TemplateName == "Line")
                {
                    // Line fields are matched only for sets built from the "Line" template, which
                    // includes the starting "Line[1]" and any further lines.
                    switch (field_name)
                    {
                        #region Account

                        // This is the same account search as the header case. It is repeated here
                        // because line and header fields are dispatched in separate switches.
                        case LineFieldNames.Account:
                            {
                                using (var form = new AccountSearch_Form())
                                {
                                    Account result = null;
                                    context.LogDebugMessage(LogLevel.Standard, "Displaying search form for account lookup");

                                    if (form.ShowDialog(context, null, context.OwnerWindow, "Search for Account",
                                                        (query, refresh) => connection.GetAccounts(query.Text, false, refresh),
                                                        false, connection.ServerAllowsToLowerMethod, null, out result) == DialogResult.OK)
                                    {
                                        field_value = result.UID.ToString();

                                        return ActionResult.Intercepted;
                                    }
                                }
                            }
                            break;

                        #endregion

                        #region Job

                        // Searches jobs through GetJobs. The UID text is later resolved at upload
                        // by UploadHelper.GetJobUidFromFieldValue.
                        case LineFieldNames.Job:
                            {
                                using (var form = new JobSearch_Form())
                                {
                                    Job result = null;
                                    context.LogDebugMessage(LogLevel.Standard, "Displaying search form for job lookup");

                                    if (form.ShowDialog(context, null, context.OwnerWindow, "Search for Job",
                                                        (query, refresh) => connection.GetJobs(query.Text, false, refresh),
                                                        false, connection.ServerAllowsToLowerMethod, null, out result) == DialogResult.OK)
                                    {
                                        field_value = result.UID.ToString();

                                        return ActionResult.Intercepted;
                                    }
                                }
                            }
                            break;

                        #endregion

                        #region Tax Code

                        // Searches tax codes through GetTaxCodes. At upload,
                        // UploadHelper.GetTaxCodeUidFromFieldValue resolves the text.
                        case LineFieldNames.TaxCode:
                            {
                                using (var form = new TaxCodeSearch_Form())
                                {
                                    TaxCode result = null;
                                    context.LogDebugMessage(LogLevel.Standard, "Displaying search form for tax code lookup");

                                    if (form.ShowDialog(context, null, context.OwnerWindow, "Search for Tax Code",
                                                        (query, refresh) => connection.GetTaxCodes(query.Text, false, refresh),
                                                        false, connection.ServerAllowsToLowerMethod, null, out result) == DialogResult.OK)
                                    {
                                        field_value = result.UID.ToString();

                                        return ActionResult.Intercepted;
                                    }
                                }
                            }
                            break;

                            #endregion
                    }
                }

                // Reached for names with no picker, for cancelled search dialogs, and for field
                // sets that are neither the root nor a "Line" set. In each of these cases
                // field_value is left as it was.
                return ActionResult.Ok;
            }
            catch (Exception exc)
            {
                // The full exception is logged, and a shorter message with a method-name prefix is
                // shown to the user; the call then ends with Error.
                context.LogException(LogLevel.Error, exc);
                context.LogUserErrorMessage("BrowseStaticFieldValue Ex: " + exc.Message);

                return ActionResult.Error;
            }
        }

        /// <summary>
        /// Builds one SpendMoneyTxn from the mapped values and inserts it. On success it records
        /// the new transaction UID as a document reference and returns Intercepted. An insert
        /// failure or any exception gives Error with a user message.
        /// </summary>
        public ActionResult UploadDocument(IContext context, ISettings connection_settings, ISettings upload_settings,
                                           IFieldSet upload_field_set, string document_path, string index_file_path,
                                           IDocumentReferenceCollection document_references, IDocumentInfo document_info)
        {
            try
            {
                ApiClient connection;

                // The client is fetched before any field is read, so a connection failure stops
                // the upload before any lookups run.
                if (!_connector.GetOrCreateClient(context, connection_settings, out connection))
                {
                    return ActionResult.Error;
                }

                // Both are filled by InsertSpendMoneyTransaction: the new UID on success, and the
                // error text on failure.
                Guid transaction_uid;
                string error_message;

                //------------ Process header fields ------------

                context.LogDebugMessage(LogLevel.Standard, "Processing header fields");

                // Properties whose fields are empty or unmapped are never assigned, so they keep
                // whatever defaults SpendMoneyTxn gives them.
                var transaction = new SpendMoneyTxn();

                // Only the root's own builtin fields are walked here; the line values are read
                // later from the "Lines" field sets. A field name that no case matches is skipped
                // without any message.
                foreach (ITargetField field in upload_field_set.BuiltinFields)
                {
                    // Null or empty values are skipped rather than assigned. A blank optional
                    // field therefore leaves its property unset instead of setting it to an empty
                    // string.
                    if (!String.IsNullOrEmpty(field.Value))
                    {
                        // The value is logged exactly as mapped, before any conversion, which
                        // shows the raw input if a later conversion throws.
                        context.LogDebugMessage(LogLevel.Standard, "Setting header field '" + field.Name + "' = '" + field.Value + "'");

                        switch (field.Name)
                        {
                            #region Account

                            case HeaderFieldNames.Account:
                                {
                                    // A new AccountLink is created and given only a UID. The
                                    // helper receives the connection as well as the text, so the
                                    // value is resolved against the company file.
                                    transaction.Account = new AccountLink();
                                    transaction.Account.UID = UploadHelper.GetAccountUidFromFieldValue(context, connection, field.Value);
                                    break;
                                }

                            #endregion

                            #region Category

                            case HeaderFieldNames.Category:
                                {
                                    transaction.Category = new CategoryLink();
                                    // The value goes through ConvertToGuid with no server lookup.
                                    // If the text cannot become a GUID, any exception ends the
                                    // upload through the catch block.
                                    transaction.Category.UID = field.Value.ConvertToGuid();
                                    break;
                                }

                            #endregion

                            #region Cheque Printed

                            case HeaderFieldNames.ChequePrinted:
                                {
                                    // Text is turned into a bool by ConvertToBoolean; Is Tax
                                    // Inclusive below is handled the same way.
                                    transaction.ChequePrinted = field.Value.ConvertToBoolean();
                                    break;
                                }

                            #endregion

                            #region Contact

                            case HeaderFieldNames.Contact:
                                {
                                    transaction.Contact = new CardLink();
                                    transaction.Contact.UID = field.Value.ConvertToGuid();
                                    break;
                                }

                            #endregion

                            #region Date

                            case HeaderFieldNames.Date:
                                {
                                    // ConvertToDate turns the mapped text into the transaction
                                    // date.
                                    transaction.Date = field.Value.ConvertToDate();
                                    break;
                                }

                            #endregion

                            #region Delivery Status

                            case HeaderFieldNames.DeliveryStatus:
                                {
                                    // Turns the text back into a DocumentAction; the browse list
                                    // produces this text from GetDescription.
                                    transaction.DeliveryStatus = EnumUtil.GetValue<DocumentAction>(field.Value);
                                    break;
                                }

                            #endregion

                            #region Pay From

                            case HeaderFieldNames.PayFrom:
                                {
                                    // The same enum round trip as Delivery Status, but for
                                    // PayFrom.
                                    transaction.PayFrom = EnumUtil.GetValue<PayFrom>(field.Value);
                                    break;
                                }

                            #endregion

                            #region Is Tax Inclusive

                            case HeaderFieldNames.IsTaxInclusive:
                                {
                                    transaction.IsTaxInclusive = field.Value.ConvertToBoolean();
                                    break;
                                }
                            #endregion

                            #region Memo

                            case HeaderFieldNames.Memo:
                                {
                                    // Memo and the address, payment number and statement fields
                                    // that follow are copied without change.
                                    transaction.Memo = field.Value;
                                    break;
                                }

                            #endregion

                            #region Payee Address

                            case HeaderFieldNames.PayeeAddress:
                                {
                                    transaction.PayeeAddress = field.Value;
                                    break;
                                }

                            #endregion

                            #region Payment Number

                            case HeaderFieldNames.PaymentNumber:
                                {
                                    transaction.PaymentNumber = field.Value;
                                    break;
                                }

                            #endregion

                            #region Statement Reference

                            case HeaderFieldNames.StatementReference:
                                {
                                    transaction.StatementReference = field.Value;
                                    break;
                                }

                            #endregion

                            #region Statement Code

                            case HeaderFieldNames.StatementCode:
                                {
                                    transaction.StatementCode = field.Value;
                                    break;
                                }

                            #endregion

                            #region Statement Particulars

                            case HeaderFieldNames.StatementParticulars:
                                {
                                    transaction.StatementParticulars = field.Value;
                                    break;
                                }

                                #endregion
                        }
                    }
                }

                //------------ Process "Lines" fieldsets ------------

                context.LogDebugMessage(LogLevel.Standard, "Processing line fields");

                // Collects the lines in the order the field sets are visited. The whole list is
                // assigned to the transaction once every set has been read.
                var transaction_lines = new List<SpendMoneyTxnLine>();

                // Child sets are sorted by name with NaturalComparer, so the comparer sets the
                // order of the transaction lines. For example, it decides whether "Line[10]" comes
                // before or after "Line[2]".
                foreach (var field_set in upload_field_set.FieldSets[HeaderFieldNames.Lines].FieldSets
                                                    .OrderBy(field => field.Name, new NaturalComparer()))
                {
                    // Ignored sets are skipped before a line is created, so they take no line
                    // number and add nothing to the transaction.
                    if (field_set.IsIgnored)
                    {
                        context.LogDebugMessage(LogLevel.Standard, "Skipping '" + field_set.Name + "', field set is ignored");
                        continue;
                    }

                    // Only sets made from the "Line" template become transaction lines. Any other
                    // child of "Lines" is logged as a warning and dropped.
                    if (field_set.Definition.TemplateName == "Line")
                    {
                        context.LogDebugMessage(LogLevel.Standard, "Processing '" + field_set.Name + "'");

                        var line = new SpendMoneyTxnLine();

                        // The line is added before its fields are read, so line_number is its
                        // 1-based position among accepted sets. If "Line[1]" is ignored, "Line[2]"
                        // is logged as "Line #1". A line whose fields are all empty is still
                        // added.
                        transaction_lines.Add(line);
                        int line_number = transaction_lines.Count;

                        foreach (ITargetField field in field_set.BuiltinFields)
                        {
                            // As with the header, empty values leave the line property unset.
                            if (!String.IsNullOrEmpty(field.Value))
                            {
                                context.LogDebugMessage(LogLevel.Standard, string.Format("Line #{0}: Setting field '{1}' = '{2}'", line_number, field.Name, field.Value));

                                switch (field.Name)
                                {
                                    #region Account

                                    case LineFieldNames.Account:
                                        {
                                            line.Account = new AccountLink();
                                            // This uses the same account lookup as the header
                                            // Account, with the connection, for the line's
                                            // AccountLink.
                                            line.Account.UID = UploadHelper.GetAccountUidFromFieldValue(context, connection, field.Value);
                                            break;
                                        }

                                    #endregion

                                    #region Amount

                                    case LineFieldNames.Amount:
                                        {
                                            // ConvertToCurrency turns the mapped text into the
                                            // line amount.
                                            line.Amount = field.Value.ConvertToCurrency();
                                            break;
                                        }

                                    #endregion

                                    #region Job

                                    case LineFieldNames.Job:
                                        {
                                            line.Job = new JobLink();
                                            // The job text goes through the helper and the
                                            // connection rather than being parsed as a GUID
                                            // directly, unlike the header Category and Contact.
                                            line.Job.UID = UploadHelper.GetJobUidFromFieldValue(context, connection, field.Value);
                                            break;
                                        }

                                    #endregion

                                    #region Memo

                                    case LineFieldNames.Memo:
                                        {
                                            line.Memo = field.Value;
                                            break;
                                        }

                                    #endregion

                                    #region Tax Code

                                    case LineFieldNames.TaxCode:
                                        {
                                            line.TaxCode = new TaxCodeLink();
                                            // The tax code text is resolved through UploadHelper
                                            // in the same way as Job and Account.
                                            line.TaxCode.UID = UploadHelper.GetTaxCodeUidFromFieldValue(context, connection, field.Value);
                                            break;
                                        }

                                        #endregion
                                }
                            }
                        }
                    }
                    else
                    {
                        // Logged at Warning level, so a misbuilt field set shows up in the log
                        // instead of failing the upload.
                        context.LogDebugMessage(LogLevel.Warning, "Skipping '" + field_set.Name + "', field set must derive from template 'Line'");
                    }
                }

                context.LogDebugMessage(LogLevel.Standard, string.Format("Line Count = {0}", transaction_lines.Count));
                // The list is assigned even when it is empty, so a transaction with zero lines is
                // still sent to the insert.
                transaction.Lines = transaction_lines;

                // This is the only call that writes the transaction. Every lookup and conversion
                // above has already run, so a failure in any of them means nothing is inserted.
                if (connection.InsertSpendMoneyTransaction(transaction, out transaction_uid, out error_message))
                {
                    // One reference named "TransactionUid" is added, with the new UID string
                    // passed in all three value positions.
                    document_references.Add("TransactionUid", "Transaction UID",
                                            transaction_uid.ToString(), transaction_uid.ToString(), transaction_uid.ToString());

                    return ActionResult.Intercepted;
                }

                // error_message comes from the failed insert and is shown to the user as-is,
                // without a prefix.
                context.LogUserErrorMessage(error_message);

                return ActionResult.Error;
            }
            catch (Exception exc)
            {
                // Any exception from a lookup, a conversion or the insert ends here. It is logged
                // in full and reported with the "UploadDocument Ex:" prefix.
                context.LogException(LogLevel.Error, exc);
                context.LogUserErrorMessage("UploadDocument Ex: " + exc.Message);
                return ActionResult.Error;
            }
        }

        #endregion

        #region Field Names (Constants)

        /// <summary>
        /// Each constant is a field name shown in the mapping as well as the key matched in
        /// GetBuiltinUploadFields, BrowseStaticFieldValue and UploadDocument. Changing a value
        /// renames the field in all three at once.
        /// </summary>
        private static class HeaderFieldNames
        {
            public const string Account = "Account";
            public const string Category = "Category";
            public const string Contact = "Contact";
            public const string ChequePrinted = "Cheque Printed";
            public const string Date = "Date";
            public const string DeliveryStatus = "Delivery Status";
            public const string IsTaxInclusive = "Is Tax Inclusive";
            public const string Lines = "Lines";
            public const string Memo = "Memo";
            public const string PayeeAddress = "Payee Address";
            public const string PayFrom = "Pay From";
            public const string PaymentNumber = "Payment Number";
            public const string StatementReference = "Statement Reference";
            public const string StatementCode = "Statement Code";
            /// <summary>
            /// This value has no space, unlike the other multi-word names, so the mapped field
            /// appears as exactly this text.
            /// </summary>
            public const string StatementParticulars = "StatementParticulars";
        }

        /// <summary>
        /// "Account" and "Memo" have the same text as header names. They are kept apart by the
        /// root-versus-"Line" check in browse and by the separate header and line loops in upload.
        /// </summary>
        private static class LineFieldNames
        {
            public const string Account = "Account";
            public const string Amount = "Amount";
            public const string Job = "Job";
            public const string Memo = "Memo";
            public const string TaxCode = "Tax Code";
        }
        #endregion
    }
}
