/*
 * Builds a receive-money transaction for MYOB AccountRight from a mapped upload field set and
 * inserts it through the connector's API client. GetBuiltinUploadFields declares the header fields
 * and a "Lines" field set whose children are stamped from a "Line" template.
 * BrowseStaticFieldValue lets the user pick a value for a header or line field, usually writing
 * the chosen record's UID string back into the field. UploadDocument reads the same field names
 * back, converts each non-empty value onto a ReceiveMoneyTxn and its lines, and records the new
 * transaction UID as a document reference. The field name constants are what tie definition,
 * browsing and upload together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PriraTor.Connectors.MyobAccountRight.Forms;
using PriraTor.Connectors.MyobAccountRight.Library;
using PriraTor.Connectors.MyobAccountRight.OData;
using PriraTor.Connectors.MyobAccountRight.Shared.Upload;
using PriraTor.Connectors.MyobAccountRight.Utils;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Client.Actions.Data;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using MYOB.AccountRight.SDK.Contracts.Version2.Banking;
using MYOB.AccountRight.SDK.Contracts.Version2.Contact;
using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;
using MYOB.AccountRight.SDK.Contracts.Version2.Sale;

namespace PriraTor.Connectors.MyobAccountRight.Client.Actions
{
    /// <summary>
    /// The attribute registers this upload provider under the action key and label given here.
    /// </summary>
    [ActionDescriptor("ReceiveMoney", "Receive Money")]
    class ReceiveMoneyUploadProvider : IUploadDocument
    {
        /// <summary>
        /// The connector is kept only so that browse and upload can each obtain an ApiClient
        /// through GetOrCreateClient, rather than this class holding a client of its own.
        /// </summary>
        public ReceiveMoneyUploadProvider( Connector connector )
        {
            _connector = connector;
        }
        private readonly Connector _connector;

        /// <summary>
        /// These string values are the field names the user sees, and they are matched by the
        /// switch statements in both BrowseStaticFieldValue and UploadDocument. They must stay
        /// compile-time constants to be usable as case labels.
        /// </summary>
        private static class HeaderFieldNames
        {
            public const string Account = "Account";
            public const string Contact = "Contact";
            public const string ReceiptNumber = "Receipt Number";
            public const string Memo = "Memo";
            public const string Category = "Category";
            public const string Lines = "Lines";
            public const string DepositTo = "Desposit To";
            public const string IsTaxInclusive = "Is Tax Inclusive";
            public const string PaymentMethod = "Payment Method";
            public const string Date = "Date";
        }

        /// <summary>
        /// Some of these names, such as Account and Memo, equal header names. They are told apart
        /// only by which field set they are read from: the root, or a child built from the "Line"
        /// template.
        /// </summary>
        private static class LineFieldNames
        {
            public const string Account = "Account";
            public const string Job = "Job";
            public const string TaxCode = "Tax Code";
            public const string Amount = "Amount";
            public const string Memo = "Memo";
        }

        /// <summary>
        /// Adds nothing to upload_settings and reports true, so this action exposes no extra upload
        /// settings.
        /// </summary>
        public bool SettingDefinitions( IContext context, ISettings upload_settings )
        {
            return true;
        }

        /// <summary>
        /// Declares the header fields directly on the root set, then a "Lines" set with a "Line"
        /// template and one starting instance. UploadDocument expects this exact shape.
        /// </summary>
        public ActionResult GetBuiltinUploadFields( IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set )
        {
            upload_field_set.AvailableFieldTypes = UploadFieldTypes.CommonTypes;
            // Turning off arbitrary field name entry keeps the field set to the names declared
            // below, which are the names the upload switches recognise.
            upload_field_set.AllowArbitraryFieldNameEntry = false;
            // Deposit To is declared as a string even though it maps to an enum. It holds the
            // enum's description text, chosen from a list in BrowseStaticFieldValue and parsed
            // back with EnumUtil.GetValue during upload.
            upload_field_set.AddField( HeaderFieldNames.DepositTo, "", false, UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.Empty );
            upload_field_set.AddField( HeaderFieldNames.Account, "", false, UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.Empty );
            upload_field_set.AddField( HeaderFieldNames.Contact, "", false, UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255 );
            upload_field_set.AddField( HeaderFieldNames.ReceiptNumber, "", false, UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255 );
            // Declared with date types so the mapped value can be parsed by
            // StringConverter.ConvertToDate at upload.
            upload_field_set.AddField( HeaderFieldNames.Date, "", false, UploadFieldTypes.DateTypes, UploadFieldTypes.Date, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.Empty, false );
            // Kept as a string field and only turned into a bool by
            // StringConverter.ConvertToBoolean when the transaction is built.
            upload_field_set.AddField( HeaderFieldNames.IsTaxInclusive, "", false, UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.None, false );
            upload_field_set.AddField( HeaderFieldNames.PaymentMethod, "", false, UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.None, false );
            upload_field_set.AddField( HeaderFieldNames.Memo, "", false, UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.Empty, false );
            upload_field_set.AddField( HeaderFieldNames.Category, "", false, UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255 );
            // This set is the container that UploadDocument indexes by HeaderFieldNames.Lines.
            // Only its children built from the "Line" template become transaction lines.
            var lines_fieldset = upload_field_set.AddFieldSet( HeaderFieldNames.Lines, UploadFieldTypes.CommonTypes, true, ValueRequiredTypes.Empty );
            // Registers the template that every line field set is created from. The template name
            // "Line" is checked literally in both browse and upload.
            var line_fieldset = lines_fieldset.Templates.AddFieldSet( "Line", UploadFieldTypes.CommonTypes, false );
            line_fieldset.AddField( LineFieldNames.Account, "", false, UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, 0 );
            // Amount is typed as decimal here and converted with StringConverter.ConvertToCurrency
            // at upload.
            line_fieldset.AddField( LineFieldNames.Amount, "", false, UploadFieldTypes.DecimalTypes, UploadFieldTypes.Decimal, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.None, false );
            line_fieldset.AddField( LineFieldNames.Job, "", false, UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255 );
            line_fieldset.AddField( LineFieldNames.Memo, "", false, UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.Empty, false );
            line_fieldset.AddField( LineFieldNames.TaxCode, "", false, UploadFieldTypes.StringTypes, UploadFieldTypes.String, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.Empty );
            // Seeds one line named "Line[1]" from the template. Further lines follow the same
            // bracketed naming, which UploadDocument sorts naturally.
            lines_fieldset.AddFieldSet( "Line[1]", line_fieldset, ValueRequiredTypes.Empty );
            return ActionResult.Success;
        }

        /// <summary>
        /// Returning Ignored means this action offers no custom upload fields.
        /// </summary>
        public ActionResult GetCustomUploadFields( IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields )
        {
            return ActionResult.Ignored;
        }

        /// <summary>
        /// Decides between header and line fields by the field set's position. It shows a search
        /// form or a choice list and returns Success once a value has been chosen. Cancelled
        /// dialogs and fields with no browser return Ignored, and exceptions are logged and turned
        /// into Failure.
        /// </summary>
        public ActionResult BrowseStaticFieldValue( IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, string field_name, ref string field_value )
        {
            try
            {
                // The client must exist before any dialog opens, because every search lambda below
                // queries it. Without it the method fails without showing anything.
                if ( _connector.GetOrCreateClient( context, connection_settings, out ApiClient connection ) == false ) return ActionResult.Failure;

                // Header fields sit directly on the root field set, while line fields sit on
                // nested sets, so a reference comparison with Root selects the header switch.
                if ( current_field_set == current_field_set.Root )
                {
                    switch ( field_name )
                    {
                        case HeaderFieldNames.Account:
                            using ( AccountSearch_Form form = new AccountSearch_Form() )
                            {
                                Account selected_account = null;

                                context.LogDebugMessage( LogLevel.Debug, "Displaying search form for account lookup" );
                                // The form calls the lambda with its current query and refresh
                                // flag, fetching accounts that match the query text.
                                // selected_account is only read when the dialog returns OK.
                                if ( form.ShowDialog( context, null, context.OwnerWindow, "Search for Account", ( query, refresh ) => connection.GetAccounts( query.Text, false, refresh, false ), false, connection.ServerAllowsToLowerMethod, null, out selected_account ) == System.Windows.Forms.DialogResult.OK )
                                {
                                    field_value = selected_account.UID.ToString();
                                    return ActionResult.Success;
                                }
                                // On cancel field_value is never assigned, so the caller keeps the
                                // value the field already had.
                                return ActionResult.Ignored;
                            }
                        case HeaderFieldNames.Category:
                            using ( CategorySearch_Form form = new CategorySearch_Form() )
                            {
                                Category selected_category = null;

                                context.LogDebugMessage( LogLevel.Debug, "Displaying search form for category lookup" );
                                if ( form.ShowDialog( context, null, context.OwnerWindow, "Search for Category", ( query, refresh ) => connection.GetCategories( query.Text, false, refresh, false ), false, connection.ServerAllowsToLowerMethod, null, out selected_category ) == System.Windows.Forms.DialogResult.OK )
                                {
                                    field_value = selected_category.UID.ToString();
                                    return ActionResult.Success;
                                }
                                return ActionResult.Ignored;
                            }
                        case HeaderFieldNames.Contact:
                            using ( ContactSearch_Form form = new ContactSearch_Form() )
                            {
                                Customer selected_customer = null;

                                context.LogDebugMessage( LogLevel.Debug, "Displaying search form for customer lookup" );
                                // The Contact field is filled by searching customers. Its UID
                                // later becomes the transaction's CardLink.
                                if ( form.ShowDialog( context, null, context.OwnerWindow, "Search for Customer", ( query, refresh ) => connection.GetCustomers( query.Text, false, refresh, false ), false, connection.ServerAllowsToLowerMethod, null, out selected_customer ) == System.Windows.Forms.DialogResult.OK )
                                {
                                    field_value = selected_customer.UID.ToString();
                                    return ActionResult.Success;
                                }
                                return ActionResult.Ignored;
                            }
                        // Renaming HeaderFieldNames.DepositTo, spelling included, also changes the field
                        // name that saved field sets are matched against.
                        case HeaderFieldNames.DepositTo:
                            {
                                // Lists the description of each DepositTo enum member rather than
                                // its name. This description is the text stored in the field and
                                // parsed back by EnumUtil.GetValue<DepositTo> at upload.
                                var items = Enum.GetValues( typeof( DepositTo ) ).Cast<DepositTo>().Select( i => EnumUtil.GetDescription( i ) );
                                context.LogDebugMessage( LogLevel.Debug, "Displaying list of Deposit To options" );
                                // The list form's own result is returned unchanged. The current
                                // value is passed in as the starting choice and is overwritten
                                // through the out parameter.
                                return context.FormTools.ShowChooseFromListForm( "Deposit To", "", items, field_value, out field_value, "", context.OwnerWindow );
                            }
                    }
                }
                else if ( current_field_set.Definition.TemplateName == "Line" )
                {
                    switch ( field_name )
                    {
                        case LineFieldNames.Account:
                            using ( AccountSearch_Form form = new AccountSearch_Form() )
                            {
                                Account selected_account = null;

                                context.LogDebugMessage( LogLevel.Debug, "Displaying search form for account lookup" );
                                if ( form.ShowDialog( context, null, context.OwnerWindow, "Search for Account", ( query, refresh ) => connection.GetAccounts( query.Text, false, refresh, false ), false, connection.ServerAllowsToLowerMethod, null, out selected_account ) == System.Windows.Forms.DialogResult.OK )
                                {
                                    field_value = selected_account.UID.ToString();
                                    return ActionResult.Success;
                                }
                            }
                            // Unlike the header cases, a cancelled line dialog breaks out of the
                            // switch and reaches the final Ignored, which gives the same result.
                            break;
                        case LineFieldNames.Job:
                            using ( JobSearch_Form form = new JobSearch_Form() )
                            {
                                Job selected_job = null;

                                context.LogDebugMessage( LogLevel.Debug, "Displaying search form for job lookup" );
                                if ( form.ShowDialog( context, null, context.OwnerWindow, "Search for Job", ( query, refresh ) => connection.GetJobs( query.Text, false, refresh, false ), false, connection.ServerAllowsToLowerMethod, null, out selected_job ) == System.Windows.Forms.DialogResult.OK )
                                {
                                    field_value = selected_job.UID.ToString();
                                    return ActionResult.Success;
                                }
                            }
                            break;
                        case LineFieldNames.TaxCode:
                            using ( TaxCodeSearch_Form form = new TaxCodeSearch_Form() )
                            {
                                TaxCode selected_tax_code = null;

                                context.LogDebugMessage( LogLevel.Debug, "Displaying search form for tax code lookup" );
                                if ( form.ShowDialog( context, null, context.OwnerWindow, "Search for Tax Code", ( query, refresh ) => connection.GetTaxCodes( query.Text, false, refresh, false ), false, connection.ServerAllowsToLowerMethod, null, out selected_tax_code ) == System.Windows.Forms.DialogResult.OK )
                                {
                                    field_value = selected_tax_code.UID.ToString();
                                    return ActionResult.Success;
                                }
                            }
                            break;
                    }
                }

                // Reached for any field with no browser, such as Receipt Number, Memo, Date, Is
                // Tax Inclusive or Amount, and after a cancelled line dialog.
                return ActionResult.Ignored;
            }
            catch ( Exception ex )
            {
                // The exception is written to the log in full, and only its message is shown to
                // the user, prefixed with the method name.
                context.LogException( LogLevel.Error, ex );
                context.LogUserErrorMessage( "BrowseStaticFieldValue Ex: " + ex.Message );
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Builds the header from the root's builtin fields, then one line per "Line" child in
        /// natural name order, and inserts the whole transaction in a single call. Success depends
        /// on the insert's return value; a missing client or any exception gives Failure.
        /// </summary>
        public ActionResult UploadDocument( IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet upload_field_set, string document_path, string index_file_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info )
        {
            try
            {
                if ( _connector.GetOrCreateClient( context, connection_settings, out ApiClient connection ) == false ) return ActionResult.Failure;

                context.LogDebugMessage( LogLevel.Debug, "Processing header fields" );
                // Any transaction property whose field is empty or unmapped keeps the default of a
                // new ReceiveMoneyTxn.
                ReceiveMoneyTxn transaction = new ReceiveMoneyTxn();
                foreach ( var builtin in upload_field_set.BuiltinFields )
                {
                    // Empty values are skipped, so an unmapped field leaves its property untouched
                    // instead of being passed to a converter or lookup.
                    if ( string.IsNullOrEmpty( builtin.Value ) == false )
                    {
                        context.LogDebugMessage( LogLevel.Debug, $"Setting header field '{builtin.Name}' = '{builtin.Value}'" );

                        switch ( builtin.Name )
                        {
                            case HeaderFieldNames.Account:
                                {
                                    transaction.Account = new AccountLink();
                                    // The header Account is resolved through UploadHelper, which
                                    // is also given the connection. Category and Contact below go
                                    // straight through ConvertToGuid, so their field values must
                                    // already be GUID strings, such as the UIDs that browsing
                                    // writes.
                                    transaction.Account.UID = UploadHelper.GetAccountUidFromFieldValue( context, connection, builtin.Value );
                                }
                                break;

                            case HeaderFieldNames.Category:
                                {
                                    transaction.Category = new CategoryLink();
                                    transaction.Category.UID = StringConverter.ConvertToGuid( builtin.Value );
                                }
                                break;

                            case HeaderFieldNames.Contact:
                                {
                                    transaction.Contact = new CardLink();
                                    transaction.Contact.UID = StringConverter.ConvertToGuid( builtin.Value );
                                }
                                break;

                            case HeaderFieldNames.Date:
                                transaction.Date = StringConverter.ConvertToDate( builtin.Value );
                                break;

                            case HeaderFieldNames.DepositTo:
                                // Parses the description text chosen from the Deposit To list back
                                // into its DepositTo member.
                                transaction.DepositTo = EnumUtil.GetValue<DepositTo>( builtin.Value );
                                break;

                            case HeaderFieldNames.IsTaxInclusive:
                                transaction.IsTaxInclusive = StringConverter.ConvertToBoolean( builtin.Value );
                                break;

                            case HeaderFieldNames.Memo:
                                transaction.Memo = builtin.Value;
                                break;

                            case HeaderFieldNames.PaymentMethod:
                                transaction.PaymentMethod = builtin.Value;
                                break;

                            case HeaderFieldNames.ReceiptNumber:
                                transaction.ReceiptNumber = builtin.Value;
                                break;
                        }
                    }
                }

                context.LogDebugMessage( LogLevel.Debug, "Processing line fields" );
                List<ReceiveMoneyTxnLine> lines = new List<ReceiveMoneyTxnLine>();
                // Children are ordered by name with NaturalComparer, which compares embedded
                // numbers by value. For example, "Line[2]" sorts before "Line[10]", whereas a
                // plain string sort would put "Line[10]" first and scramble the line order.
                foreach ( var field_set in upload_field_set.FieldSets[ HeaderFieldNames.Lines ].FieldSets.OrderBy( ( field ) => ( field.Name ), new NaturalComparer() ) )
                {
                    // Ignored line sets add no line, so they do not use up a line number.
                    if ( field_set.IsIgnored )
                    {
                        context.LogDebugMessage( LogLevel.Debug, $"Skipping '{field_set.Name}', field set is ignored" );
                    }
                    else if ( field_set.Definition.TemplateName == "Line" )
                    {
                        context.LogDebugMessage( LogLevel.Debug, $"Processing '{field_set.Name}'" );
                        ReceiveMoneyTxnLine line = new ReceiveMoneyTxnLine();
                        lines.Add( line );
                        // The line is added before its fields are filled, so lines.Count is its
                        // one-based position among processed lines and is used only in log text.
                        // For example, if "Line[1]" is ignored, "Line[2]" is logged as Line #1.
                        int line_number = lines.Count;
                        foreach ( var builtin in field_set.BuiltinFields )
                        {
                            if ( string.IsNullOrEmpty( builtin.Value ) == false )
                            {
                                context.LogDebugMessage( LogLevel.Debug, $"Line #{line_number}: Setting field '{builtin.Name}' = '{builtin.Value}'" );

                                switch ( builtin.Name )
                                {
                                    case LineFieldNames.Account:
                                        {
                                            line.Account = new AccountLink();
                                            // Line Account, Job and Tax Code values all go through
                                            // UploadHelper lookups that take the connection,
                                            // unlike the header Category and Contact.
                                            line.Account.UID = UploadHelper.GetAccountUidFromFieldValue( context, connection, builtin.Value );
                                        }
                                        break;

                                    case LineFieldNames.Job:
                                        {
                                            line.Job = new JobLink();
                                            line.Job.UID = UploadHelper.GetJobUidFromFieldValue( context, connection, builtin.Value );
                                        }
                                        break;

                                    case LineFieldNames.TaxCode:
                                        {
                                            line.TaxCode = new TaxCodeLink();
                                            line.TaxCode.UID = UploadHelper.GetTaxCodeUidFromFieldValue( context, connection, builtin.Value );
                                        }
                                        break;

                                    case LineFieldNames.Amount:
                                        // The text is converted with ConvertToCurrency, so the
                                        // amount must be in a form that converter accepts.
                                        line.Amount = StringConverter.ConvertToCurrency( builtin.Value );
                                        break;

                                    case LineFieldNames.Memo:
                                        line.Memo = builtin.Value;
                                        break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // A child not built from the "Line" template is logged as a warning and
                        // skipped, so it adds no line to the transaction.
                        context.LogDebugMessage( LogLevel.Warn, $"Skipping '{field_set.Name}', field set must derive from template 'Line'" );
                    }
                }
                context.LogDebugMessage( LogLevel.Debug, $"Line Count = {lines.Count}" );
                // The list is assigned even when it is empty. In that case a transaction with zero
                // lines is still sent to the insert.
                transaction.Lines = lines;

                // The insert reports success through its return value and hands back either the
                // new UID or an error message. On success the UID string is recorded as the
                // document reference under all three of its value arguments.
                if ( connection.InsertReceiveMoneyTransaction( transaction, out Guid transaction_uid, out string error_message ) )
                {
                    document_references.Add( "TransactionUid", "Transaction UID", transaction_uid.ToString(), transaction_uid.ToString(), transaction_uid.ToString() );
                    return ActionResult.Success;
                }

                // On a failed insert no reference is added, and the client's error message is
                // shown to the user as given.
                context.LogUserErrorMessage( error_message );
                return ActionResult.Failure;
            }
            catch ( Exception ex )
            {
                // Exceptions thrown while converting values, resolving lookups or inserting all
                // end here. They are logged and shown with the method name, and the upload fails.
                context.LogException( LogLevel.Error, ex );
                context.LogUserErrorMessage( "UploadDocument Ex: " + ex.Message );
                return ActionResult.Failure;
            }
        }
    }
}
