/*
 * Builds a spend money transaction from an uploaded field set and inserts it through the
 * connector's API client. GetBuiltinUploadFieldsAsync declares the header fields and a "Lines"
 * field set with a "Line" template and one starting instance, Line[1]. UploadDocumentAsync reads
 * back the same names from HeaderFieldNames and LineFieldNames, so every declared field needs a
 * matching switch case to have any effect. Control runs through getting the client, mapping header
 * fields, mapping each accepted line set in comparer order, posting the transaction and recording
 * the returned UID as a document reference.
 */
using PriraTor.Connectors.MyobAccountRight.Library;
using PriraTor.Connectors.MyobAccountRight.Shared.Upload;
using PriraTor.Connectors.MyobAccountRight.Utils;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Actions.Upload;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using MYOB.AccountRight.SDK.Contracts.Version2;
using MYOB.AccountRight.SDK.Contracts.Version2.Banking;
using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;
using MYOB.AccountRight.SDK.Contracts.Version2.Purchase;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PriraTor.Connectors.MyobAccountRight.Service.Actions
{
    [ActionDescriptor("SpendMoney", "Spend Money", Description = "Insert a spend money transaction.")]
    internal class SpendMoneyUploadProvider : IUpload
    {
        /// <summary>
        /// The connector is the class's only state; it is used only to get or create the API client
        /// at the start of each upload.
        /// </summary>
        private readonly Connector _connector;

        public SpendMoneyUploadProvider(Connector connector)
            => _connector = connector;

        public bool SettingDefinitions(IContext context, ISettings upload_settings)
            // there are no settings to define
            => true;

        /// <summary>
        /// Mutates upload_field_set in place, and that is the real output; the returned result only
        /// reports OK. Of the header fields, Pay From, Account, Date and Memo are marked NotEmpty
        /// and the rest are optional. A field added here without a matching case in
        /// UploadDocumentAsync is accepted but never reaches the transaction.
        /// </summary>
        public async Task<ActionResult> GetBuiltinUploadFieldsAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings upload_settings, IFieldSetDefinition upload_field_set, CancellationToken cancellation_token)
        {
            // define the generic type list for this (generic) upload provider
            upload_field_set.AvailableFieldTypes = UploadFieldTypes.CommonTypes;
            // disable field name entry, these are a known quantity
            upload_field_set.AllowArbitraryFieldNameEntry = false;

            // header fields
            upload_field_set.AddField(HeaderFieldNames.PayFrom, "", false, UploadFieldTypes.StringTypes, valueRequired: Sdk.Service.Actions.Upload.ValueRequiredTypes.NotEmpty);
            // Account is declared as a plain string, but at upload time it goes through
            // UploadHelper with the API client rather than a direct GUID parse.
            upload_field_set.AddField(HeaderFieldNames.Account, "", false, UploadFieldTypes.StringTypes, valueRequired: Sdk.Service.Actions.Upload.ValueRequiredTypes.NotEmpty);
            // Category, and Contact below, are taken as GUID text at upload time, so these two
            // need UID values rather than names.
            upload_field_set.AddField(HeaderFieldNames.Category, "", false, UploadFieldTypes.StringTypes);
            upload_field_set.AddField(HeaderFieldNames.ChequePrinted, "", false, UploadFieldTypes.StringTypes);
            upload_field_set.AddField(HeaderFieldNames.Contact, "", false, UploadFieldTypes.StringTypes);
            // Date is the only header field with date types and an explicit maximum length of 255;
            // its text is later parsed with StringConverter.ConvertToDate.
            upload_field_set.AddField(HeaderFieldNames.Date, "", false, UploadFieldTypes.DateTypes, "Date", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, valueRequired: Sdk.Service.Actions.Upload.ValueRequiredTypes.NotEmpty);
            upload_field_set.AddField(HeaderFieldNames.DeliveryStatus, "", false, UploadFieldTypes.StringTypes);
            // Is Tax Inclusive and Cheque Printed are offered as strings here but are converted to
            // booleans during upload, so their text must suit StringConverter.ConvertToBoolean.
            upload_field_set.AddField(HeaderFieldNames.IsTaxInclusive, "", false, UploadFieldTypes.StringTypes);
            upload_field_set.AddField(HeaderFieldNames.Memo, "", false, UploadFieldTypes.StringTypes, valueRequired: Sdk.Service.Actions.Upload.ValueRequiredTypes.NotEmpty);
            upload_field_set.AddField(HeaderFieldNames.PaymentNumber, "", false, UploadFieldTypes.StringTypes);
            upload_field_set.AddField(HeaderFieldNames.PayeeAddress, "", false, UploadFieldTypes.StringTypes);
            upload_field_set.AddField(HeaderFieldNames.StatementReference, "", false, UploadFieldTypes.StringTypes);
            upload_field_set.AddField(HeaderFieldNames.StatementCode, "", false, UploadFieldTypes.StringTypes);
            upload_field_set.AddField(HeaderFieldNames.StatementParticulars, "", false, UploadFieldTypes.StringTypes);

            // lines
            var lines = upload_field_set.AddFieldSet(HeaderFieldNames.Lines, UploadFieldTypes.CommonTypes, true, valueRequired: Sdk.Service.Actions.Upload.ValueRequiredTypes.NotEmpty);

            // create a line field set as a template
            var line = lines.Templates.AddFieldSet("Line", UploadFieldTypes.CommonTypes);
            // length of 0 means unlimited
            line.AddField(LineFieldNames.Account, "", false, UploadFieldTypes.StringTypes, "String", 0, 0);
            // Amount takes decimal types; during upload its text is converted with
            // StringConverter.ConvertToCurrency.
            line.AddField(LineFieldNames.Amount, "", false, UploadFieldTypes.DecimalTypes, "Decimal", 0, UploadFieldTypes.STRING_MAX_LENGTH_255);
            line.AddField(LineFieldNames.Job, "", false, UploadFieldTypes.StringTypes);
            line.AddField(LineFieldNames.Memo, "", false, UploadFieldTypes.StringTypes, valueRequired: Sdk.Service.Actions.Upload.ValueRequiredTypes.NotEmpty);
            // Memo and Tax Code are the only line fields marked NotEmpty; Account, Amount and Job
            // may be left blank on a line.
            line.AddField(LineFieldNames.TaxCode, "", false, UploadFieldTypes.StringTypes, valueRequired: Sdk.Service.Actions.Upload.ValueRequiredTypes.NotEmpty);

            // add the first instance of the line set (as Line[1])
            lines.AddFieldSet("Line[1]", line, Sdk.Service.Actions.Upload.ValueRequiredTypes.NotEmpty);

            // A null message with OK signals success; there is nothing else to return because the
            // field set itself was filled in.
            return new ActionResult(StatusCodes.OK, null);
        }

        public async Task<ActionResult> GetCustomUploadFieldsAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields, CancellationToken cancellation_token)
            // there are no custom fields for this provider
            => new ActionResult(StatusCodes.OK, null);

        /// <summary>
        /// Returns OK only when InsertSpendMoneyTransaction reports success. It returns Failed when
        /// that call returns false or when anything in the mapping throws, and it returns the
        /// client status unchanged when getting the client fails.
        /// </summary>
        public async Task<ActionResult> UploadDocumentAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings upload_settings, IFieldSet upload_field_set, string document_path, string index_file_path, IDocumentReferenceCollection document_references, CancellationToken cancellation_token)
        {
            // Any exception from the conversions, lookups or API call lands in the catch below, so
            // a single bad value fails the whole upload and nothing is posted.
            try
            {
                // obtain the api client
                var status = _connector.GetOrCreateClient(context, connection_settings, client_authorisation, out ApiClient api_client, out bool interactive_authorisation_required, out string error);

                // When no client is available, the transaction is never built. The status, error
                // text and interactive-authorisation flag are passed straight back so the caller
                // can decide whether to prompt the user.
                if (status != StatusCodes.Success)
                {
                    return new ActionResult(status, error) { InteractiveAuthorisationRequired = interactive_authorisation_required };
                }

                // process fields
                // NOTE: process header fields before other field sets
                context.LogDebugMessage(LogLevel.Debug, "Processing header fields");

                // create a spend money transaction object
                var txn = new SpendMoneyTxn();

                // iterate the field set builtin fields
                foreach (var field in upload_field_set.BuiltinFields)
                {
                    // skip empty fields
                    if (string.IsNullOrEmpty(field.Value))
                        continue;

                    // Empty values were skipped just above, and names with no case in the switch,
                    // such as Lines, fall through without error.
                    context.LogDebugMessage(LogLevel.Debug, $"Setting header field '{field.Name}' = '{field.Value}'");

                    // convert from the field value to the relevant API type or enum if required
                    switch (field.Name)
                    {
                        // A new AccountLink is created each time, so only the UID returned by the
                        // helper is set on it.
                        case HeaderFieldNames.Account:
                            txn.Account = new AccountLink();
                            txn.Account.UID = UploadHelper.GetAccountUidFromFieldValue(context, api_client, field.Value);
                            break;

                        // ConvertToGuid is applied to the raw text, so a Category value has to be
                        // GUID text.
                        case HeaderFieldNames.Category:
                            txn.Category = new CategoryLink();
                            txn.Category.UID = StringConverter.ConvertToGuid(field.Value);
                            break;

                        case HeaderFieldNames.ChequePrinted:
                            txn.ChequePrinted = StringConverter.ConvertToBoolean(field.Value);
                            break;

                        // CardLink is fully qualified here. Like Category, the contact is set from
                        // GUID text and not through a lookup.
                        case HeaderFieldNames.Contact:
                            txn.Contact = new MYOB.AccountRight.SDK.Contracts.Version2.Contact.CardLink();
                            txn.Contact.UID = StringConverter.ConvertToGuid(field.Value);
                            break;

                        case HeaderFieldNames.Date:
                            txn.Date = StringConverter.ConvertToDate(field.Value);
                            break;

                        case HeaderFieldNames.DeliveryStatus:
                            // DeliveryStatus takes the DocumentAction enum from the Sale
                            // contracts; EnumUtil.GetValue maps the field text onto that enum.
                            txn.DeliveryStatus = EnumUtil.GetValue<MYOB.AccountRight.SDK.Contracts.Version2.Sale.DocumentAction>(field.Value);
                            break;

                        case HeaderFieldNames.PayFrom:
                            // PayFrom is mapped the same way, using the Purchase PayFrom enum.
                            txn.PayFrom = EnumUtil.GetValue<MYOB.AccountRight.SDK.Contracts.Version2.Purchase.PayFrom>(field.Value);
                            break;

                        case HeaderFieldNames.IsTaxInclusive:
                            txn.IsTaxInclusive = StringConverter.ConvertToBoolean(field.Value);
                            break;

                        // Memo and the remaining text fields below are copied to the transaction
                        // unchanged.
                        case HeaderFieldNames.Memo:
                            txn.Memo = field.Value;
                            break;

                        case HeaderFieldNames.PayeeAddress:
                            txn.PayeeAddress = field.Value;
                            break;

                        case HeaderFieldNames.PaymentNumber:
                            txn.PaymentNumber = field.Value;
                            break;

                        case HeaderFieldNames.StatementCode:
                            txn.StatementCode = field.Value;
                            break;

                        case HeaderFieldNames.StatementParticulars:
                            txn.StatementParticulars = field.Value;
                            break;

                        case HeaderFieldNames.StatementReference:
                            txn.StatementReference = field.Value;
                            break;
                    }
                }

                // Header processing must finish first so that txn exists before its Lines are
                // assigned.
                context.LogDebugMessage(LogLevel.Debug, "Processing line fields");

                // create the list of transaction lines
                List<SpendMoneyTxnLine> lines = new List<SpendMoneyTxnLine>();

                // Assumes a "Lines" field set is present, as GetBuiltinUploadFieldsAsync declares
                // it. Child sets are sorted by name with NaturalComparer, so the order of lines in
                // the transaction follows that comparer's order of names like Line[1] and Line[2].
                foreach (var field_set in upload_field_set.FieldSets[HeaderFieldNames.Lines].FieldSets.OrderBy((field) => field.Name, new NaturalComparer()))
                {
                    // Ignored sets are skipped before a line is created, so they take no line
                    // number.
                    if (field_set.IsIgnored)
                    {
                        context.LogDebugMessage(LogLevel.Debug, $"Skipping '{field_set.Name}', field set is ignored");
                        continue;
                    }

                    // we only support field sets derived from the 'Line' template
                    if (field_set.Definition.TemplateName != "Line")
                    {
                        // A set built from any other template is logged as a warning and left out,
                        // and it does not stop the upload.
                        context.LogDebugMessage(LogLevel.Warning, $"Skipping '{field_set.Name}', field set must derive from template 'Line'");
                        continue;
                    }

                    context.LogDebugMessage(LogLevel.Debug, $"Processing '{field_set.Name}'");

                    // add and get a reference the new line
                    var line = new SpendMoneyTxnLine();
                    // The line is added before its fields are set; because it is the same object,
                    // the fields set below still reach the list.
                    lines.Add(line);

                    // save the count, this should also be line number
                    int line_number = lines.Count;

                    // iterate the builtin fields
                    foreach (var field in field_set.BuiltinFields)
                    {
                        // skip empty fields
                        if (string.IsNullOrEmpty(field.Value))
                            continue;

                        // line_number counts accepted sets only, starting at 1. For example, with
                        // Line[1], an ignored Line[2] and Line[3], Line[3] is logged as line #2.
                        context.LogDebugMessage(LogLevel.Debug, $"Line #{line_number}: Setting field '{field.Name}' = '{field.Value}'");

                        // convert from the field value to the relevant API type or enum if required
                        switch (field.Name)
                        {
                            // A line Account is resolved the same way as the header Account,
                            // through UploadHelper with the API client.
                            case LineFieldNames.Account:
                                line.Account = new AccountLink();
                                line.Account.UID = UploadHelper.GetAccountUidFromFieldValue(context, api_client, field.Value);
                                break;

                            case LineFieldNames.Amount:
                                // A blank Amount was skipped above, so Amount is only set when
                                // text is present.
                                line.Amount = StringConverter.ConvertToCurrency(field.Value);
                                break;

                            case LineFieldNames.Job:
                                line.Job = new JobLink();
                                // Job and Tax Code below are also resolved through UploadHelper
                                // lookups rather than GUID parsing.
                                line.Job.UID = UploadHelper.GetJobUidFromFieldValue(context, api_client, field.Value);
                                break;

                            case LineFieldNames.Memo:
                                line.Memo = field.Value;
                                break;

                            case LineFieldNames.TaxCode:
                                line.TaxCode = new TaxCodeLink();
                                line.TaxCode.UID = UploadHelper.GetTaxCodeUidFromFieldValue(context, api_client, field.Value);
                                break;
                        }
                    }
                }

                // The count can be zero if every set was ignored or from another template; nothing
                // here stops an empty list from being posted.
                context.LogDebugMessage(LogLevel.Debug, $"Line Count = {lines.Count}");

                // set the transaction's collection of lines
                txn.Lines = lines;

                // post the request to the API
                if (api_client.InsertSpendMoneyTransaction(txn, out var uid, out error))
                {
                    // the api call was successful
                    document_references.Add("TransactionUid", "Transaction UID", uid.ToString(), uid.ToString(), uid.ToString(), DocumentReferenceTypes.Key);
                    // The new transaction UID is written as a Key document reference, with the
                    // same UID string passed for all three value arguments.
                    return new ActionResult(StatusCodes.OK, null);
                }

                // the api call is unsuccessful
                return new ActionResult(StatusCodes.Failed, error);
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                // The log gets the full exception, while the result carries only its message after
                // a fixed prefix.
                return new ActionResult(StatusCodes.Failed, "UploadDocumentAsync Ex: " + ex.Message);
            }
        }

        /// <summary>
        /// These strings serve as both the field names shown by GetBuiltinUploadFieldsAsync and the
        /// keys matched in UploadDocumentAsync, so renaming one changes both sides. Lines is the
        /// name of the nested field set, not a scalar field.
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
            public const string StatementParticulars = "StatementParticulars";
        }

        /// <summary>
        /// Line field names are matched only inside each line set, so Account and Memo can share
        /// their text with the header names without clashing.
        /// </summary>
        private static class LineFieldNames
        {
            public const string Account = "Account";
            public const string Amount = "Amount";
            public const string Job = "Job";
            public const string Memo = "Memo";
            public const string TaxCode = "Tax Code";
        }
    }
}
