/*
 * Turns an uploaded field set into one receive money transaction and inserts it through the API
 * client. GetBuiltinUploadFieldsAsync declares the header fields and a Lines group whose entries
 * come from a Line template. UploadDocumentAsync reads the same names back: it maps non-empty
 * header values onto the transaction and maps each Line instance, in natural name order, onto a
 * transaction line. The UID returned by the insert is recorded as a document reference, and any
 * exception is logged and returned as a failed result.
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
using MYOB.AccountRight.SDK.Contracts.Version2.Banking;
using MYOB.AccountRight.SDK.Contracts.Version2.Sale;

namespace PriraTor.Connectors.MyobAccountRight.Service.Actions
{
#pragma warning disable 1591
	[ActionDescriptor("ReceiveMoney", "Receive Money", Description = "Insert a receive money transaction.")]
	class ReceiveMoneyUploadProvider : IUpload
	{
		/// <summary>
		/// These names are registered in GetBuiltinUploadFieldsAsync and matched exactly by the
		/// switch in UploadDocumentAsync. A change here therefore changes both the visible field
		/// name and the matching.
		/// </summary>
		private static class HeaderFieldNames
		{
			public const string Account = "Account";
			public const string Category = "Category";
			public const string Contact = "Contact";
			public const string Date = "Date";
			public const string DepositTo = "Desposit To";
			public const string IsTaxInclusive = "Is Tax Inclusive";
			public const string Lines = "Lines";
			public const string Memo = "Memo";
			public const string PaymentMethod = "Payment Method";
			public const string ReceiptNumber = "Receipt Number";
		}

		/// <summary>
		/// These are shared in the same way between the Line template and the line switch.
		/// </summary>
		private static class LineFieldNames
		{
			public const string Account = "Account";
			public const string Amount = "Amount";
			public const string Job = "Job";
			public const string Memo = "Memo";
			public const string TaxCode = "Tax Code";
		}
		/// <summary>
		/// Supplies the API client, and any authorisation status, for each upload.
		/// </summary>
		private readonly Connector _connector;

		public ReceiveMoneyUploadProvider(Connector connector)
		{
			_connector = connector;
		}
		/// <summary>
		/// No upload settings are defined; the method reports success.
		/// </summary>
		public bool SettingDefinitions(IContext context, ISettings upload_settings)
		{
			return true;
		}

		/// <summary>
		/// The method contains no await, so it runs synchronously and returns an already completed
		/// task. Header fields are added flat. Lines is a nested field set whose Templates hold a
		/// Line template with five fields.
		/// </summary>
		public async Task<ActionResult> GetBuiltinUploadFieldsAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings upload_settings, IFieldSetDefinition upload_field_set, CancellationToken cancellation_token)
		{
			upload_field_set.AvailableFieldTypes = UploadFieldTypes.CommonTypes;
			upload_field_set.AllowArbitraryFieldNameEntry = false;

			upload_field_set.AddField(HeaderFieldNames.DepositTo, "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.Allow);
			upload_field_set.AddField(HeaderFieldNames.Account, "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.Allow);
			upload_field_set.AddField(HeaderFieldNames.Contact, "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.Disallow);
			upload_field_set.AddField(HeaderFieldNames.ReceiptNumber, "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.Disallow);
			upload_field_set.AddField(HeaderFieldNames.Date, "", false, UploadFieldTypes.DateTypes, "Date", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.Allow);
			upload_field_set.AddField(HeaderFieldNames.IsTaxInclusive, "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.Disallow);
			upload_field_set.AddField(HeaderFieldNames.PaymentMethod, "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.Disallow);
			upload_field_set.AddField(HeaderFieldNames.Memo, "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.Allow);
			upload_field_set.AddField(HeaderFieldNames.Category, "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.Disallow);

			var lines_field_set = upload_field_set.AddFieldSet(HeaderFieldNames.Lines, UploadFieldTypes.CommonTypes, true, ValueRequiredTypes.Allow);

			var line_field_set = lines_field_set.Templates.AddFieldSet("Line", UploadFieldTypes.CommonTypes, false, ValueRequiredTypes.Disallow);
			line_field_set.AddField(LineFieldNames.Account, "", false, UploadFieldTypes.StringTypes, "String", 0, 0, ValueRequiredTypes.Disallow);
			line_field_set.AddField(LineFieldNames.Amount, "", false, UploadFieldTypes.DecimalTypes, "Decimal", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.Disallow);
			line_field_set.AddField(LineFieldNames.Job, "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.Disallow);
			line_field_set.AddField(LineFieldNames.Memo, "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.Allow);
			line_field_set.AddField(LineFieldNames.TaxCode, "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.Allow);

			// One Line[1] instance is created from the template. UploadDocumentAsync accepts every
			// child of Lines whose template is Line, whatever its name.
			lines_field_set.AddFieldSet("Line[1]", line_field_set, ValueRequiredTypes.Allow);

			return new ActionResult(StatusCodes.Success, null);
		}

		/// <summary>
		/// There are no custom fields; the method returns success with no message.
		/// </summary>
		public async Task<ActionResult> GetCustomUploadFieldsAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields, CancellationToken cancellation_token)
		{
			return
				new ActionResult(StatusCodes.Success, null);
		}

		public async Task<ActionResult> UploadDocumentAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings upload_settings, IFieldSet upload_field_set, string document_path, string index_file_path, IDocumentReferenceCollection document_references, CancellationToken cancellation_token)
		{
			try
			{
				// If no client can be had, the status and reason are returned at once. The result
				// carries the interactive flag so the caller can tell when the user must authorise
				// again.
				var status = _connector.GetOrCreateClient(context, connection_settings, client_authorisation, out ApiClient client, out bool interactive_authorisation_required, out string reason);

				if (status != StatusCodes.Success)
					return new ActionResult(status, reason)
					{
						InteractiveAuthorisationRequired = interactive_authorisation_required
					};

				context.LogDebugMessage(LogLevel.Trace, "Processing header fields");

				var receive_money_txn = new ReceiveMoneyTxn();

				// Empty values are skipped, and names not in the switch fall through without
				// effect, so any field that is not set keeps the transaction's default.
				foreach (var field in upload_field_set.BuiltinFields)
				{
					if (string.IsNullOrEmpty(field.Value))
						continue;

					context.LogDebugMessage(LogLevel.Trace, $"Setting header field '{field.Name}' = '{field.Value}'");

					switch (field.Name)
					{
						// The account value is resolved to a UID through UploadHelper using the
						// client. Category and Contact, by contrast, must already hold GUID text.
						case HeaderFieldNames.Account:
							receive_money_txn.Account = new MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger.AccountLink()
							{
								UID = UploadHelper.GetAccountUidFromFieldValue(context, client, field.Value)
							};
							break;

						case HeaderFieldNames.Category:
							receive_money_txn.Category = new MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger.CategoryLink()
							{
								UID = StringConverter.ConvertToGuid(field.Value)
							};
							break;

						case HeaderFieldNames.Contact:
							receive_money_txn.Contact = new MYOB.AccountRight.SDK.Contracts.Version2.Contact.CardLink()
							{
								UID = StringConverter.ConvertToGuid(field.Value)
							};
							break;

						case HeaderFieldNames.Date:
							receive_money_txn.Date = StringConverter.ConvertToDate(field.Value);
							break;

						// The text is converted to the SDK's DepositTo enum by EnumUtil.
						case HeaderFieldNames.DepositTo:
							receive_money_txn.DepositTo = EnumUtil.GetValue<DepositTo>(field.Value);
							break;

						case HeaderFieldNames.IsTaxInclusive:
							receive_money_txn.IsTaxInclusive = StringConverter.ConvertToBoolean(field.Value);
							break;

						case HeaderFieldNames.Memo:
							receive_money_txn.Memo = field.Value;
							break;

						case HeaderFieldNames.PaymentMethod:
							receive_money_txn.PaymentMethod = field.Value;
							break;

						case HeaderFieldNames.ReceiptNumber:
							receive_money_txn.ReceiptNumber = field.Value;
							break;
					}
				}

				context.LogDebugMessage(LogLevel.Trace, "Processing line fields");

				var lines = new List<ReceiveMoneyTxnLine>();

				// A natural sort keeps line order by number, so Line[2] comes before Line[10]; an
				// ordinal sort would put Line[10] first.
				foreach (var field_set in upload_field_set.FieldSets[HeaderFieldNames.Lines].FieldSets.OrderBy((field) => field.Name, new NaturalComparer()))
				{
					if (field_set.IsIgnored)
					{
						context.LogDebugMessage(LogLevel.Trace, $"Skipping '{field_set.Name}', field set is ignored");
						continue;
					}

					// Only instances built from the Line template become transaction lines. Any
					// other field set is logged as a warning and skipped.
					if (field_set.Definition.TemplateName == "Line")
					{
						context.LogDebugMessage(LogLevel.Trace, $"Processing '{field_set.Name}'");

						var receive_money_txn_line = new ReceiveMoneyTxnLine();
						// The line is added before its fields are filled, so it is sent even if
						// all its values are empty.
						lines.Add(receive_money_txn_line);

						// This is the 1-based position among accepted lines, used only for
						// logging. It can differ from the number in the field set's name: if
						// Line[1] is ignored, Line[2] is logged as Line #1.
						var line_number = lines.Count;

						foreach (var builtin_field in field_set.BuiltinFields)
						{
							if (string.IsNullOrEmpty(builtin_field.Value))
								continue;

							context.LogDebugMessage(LogLevel.Trace, $"Line #{line_number}: Setting field '{builtin_field.Name}' = '{builtin_field.Value}'");

							switch (builtin_field.Name)
							{
								// Account, Job and TaxCode values are each resolved to UIDs
								// through UploadHelper lookups using the same client.
								case LineFieldNames.Account:
									receive_money_txn_line.Account = new MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger.AccountLink()
									{
										UID = UploadHelper.GetAccountUidFromFieldValue(context, client, builtin_field.Value)
									};
									break;

								case LineFieldNames.Amount:
									receive_money_txn_line.Amount = StringConverter.ConvertToCurrency(builtin_field.Value);
									break;

								case LineFieldNames.Job:
									receive_money_txn_line.Job = new MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger.JobLink()
									{
										UID = UploadHelper.GetJobUidFromFieldValue(context, client, builtin_field.Value)
									};
									break;

								case LineFieldNames.Memo:
									receive_money_txn_line.Memo = builtin_field.Value;
									break;

								case LineFieldNames.TaxCode:
									receive_money_txn_line.TaxCode = new MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger.TaxCodeLink
									{
										UID = UploadHelper.GetTaxCodeUidFromFieldValue(context, client, builtin_field.Value)
									};
									break;
							}
						}
					}
					else
					{
						context.LogDebugMessage(LogLevel.Warning, $"Skipping '{field_set.Name}', field set must derive from template 'Line'");
					}
				}

				context.LogDebugMessage(LogLevel.Trace, $"Line Count = {lines.Count}");

				receive_money_txn.Lines = lines;

				// The insert reports success as a bool and sets the new UID and a failure reason
				// through out parameters; the reason variable from GetOrCreateClient is reused.
				if (client.InsertReceiveMoneyTransaction(receive_money_txn, out Guid uid, out reason))
				{
					// The same UID string fills all three value slots of a string reference keyed
					// TransactionUid.
					document_references.Add("TransactionUid", "Transaction UID", uid.ToString(), uid.ToString(), uid.ToString(), DocumentReferenceTypes.String);
					return new ActionResult(StatusCodes.Success, null);
				}

				return new ActionResult(StatusCodes.Failed, reason);
			}
			catch (Exception ex)
			{
				// Lookup, conversion and API errors all end here. They are logged and returned as
				// a Failed result instead of being thrown to the caller.
				context.LogException(LogLevel.Error, ex, false);

				return new ActionResult(StatusCodes.Failed, "UploadDocumentAsync Ex: " + ex.Message);
			}
		}
	}
}
