/*
 * Uploads a sales invoice, and optionally a customer payment against it, to an AccountRight
 * company file from the values of a field set. The settings step chooses an invoice layout and
 * whether to pay; the custom-field step then adds the line and payment fields that suit those
 * choices. On upload, header fields map onto a SalesInvoice. Line items come either from numbered
 * "Line" fields or from a CSV index file whose columns the line fields name. The invoice is posted
 * under the chosen layout, its number is read back as document references, and a payment follows
 * if requested. Browsing dispatches on the field-name prefix to the payment, line or header browse
 * helpers.
 */
using PriraTor.Connectors.MyobAccountRight.Library;
using PriraTor.Connectors.MyobAccountRight.Utils;
using PriraTor.Connectors.MyobAccountRight.Shared.Upload;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Data;
using MYOB.AccountRight.SDK.Contracts.Version2;
using MYOB.AccountRight.SDK.Contracts.Version2.Sale;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PriraTor.Connectors.MyobAccountRight.Client.Actions
{
	/// <summary>
	/// Provides basic sales invoice upload functionality
	/// </summary>
	[ActionDescriptor("SalesInvoiceBasic", "Sales Invoice (Basic)")]
	internal class BasicSalesInvoiceUploadProvider : SalesInvoiceUploadProviderBase, IUploadDocument
	{
		/// <summary>
		/// Upload field holding a CSV path; when it has a value, line items are read from that file
		/// instead of from the line fields.
		/// </summary>
		private const string LINE_ITEMS_INDEX_PATH_FIELD_NAME = "Line Items Index Path";
		private const string LINE_FIELD_PREFIX = "Line: ";
		/// <summary>
		/// Compared against the line-local name of a field, after its line prefix and number have
		/// been split off, not against the full field name.
		/// </summary>
		private const string SKIP_LINE_FIELD_NAME = "Skip Line";
		/// <summary>
		/// Prefix shared by every payment field; its length is stripped to get the bare payment
		/// field name used when browsing and reading payment values.
		/// </summary>
		private const string PAYMENT_FIELD_PREFIX = "Payment: ";

		/// <summary>
		/// Supplies the API client on each browse or upload call through GetOrCreateClient, so no
		/// client is held between calls.
		/// </summary>
		private readonly Connector _connector;

		public BasicSalesInvoiceUploadProvider(Connector connector)
		{
			_connector = connector;
		}

		#region IConfigureTask Members

		/// <summary>
		/// Sales invoice specific settings.
		/// </summary>
		/// <param name="context">Connector context.</param>
		/// <param name="upload_settings">Configuration settings.</param>
		/// <returns>Boolean reflecting if editing was successful.</returns>
		public bool SettingDefinitions(IContext context, ISettings upload_settings)
		{
			// Invoice Type
			upload_settings.AddListSetting(
				INVOICE_TYPE,
				"Invoice Type",
				"Select the invoice type to upload to the company file. Use the Auto Populate button to return the required upload fields.",
				ConnectorEditModes.Full, SalesInvoiceTypes.Professional, SalesInvoiceTypes.All);

			// Pay Invoice
			upload_settings.AddCheckBoxSetting(
				PAY_INVOICE,
				"Pay Bill",
				"Check this option to apply a customer payment to the uploaded invoice. Use the Auto Populate button to return the required upload fields.");

			// The two settings registered above drive which fields GetCustomUploadFields adds and
			// which layout and payment steps UploadDocument takes.
			return true;
		}

		#endregion IConfigureTask Members

		#region ITask Members

		/// <summary>
		/// Gets the upload fields provided by this action that can be added to a field set.
		/// </summary>
		/// <param name="context">Connector context.</param>
		/// <param name="connection_settings">Connection settings.</param>
		/// <param name="upload_settings">Upload settings.</param>
		/// <param name="upload_field_set">Upload field set definition initialised for the current action.</param>
		/// <returns>Action result.</returns>
		public ActionResult GetBuiltinUploadFields(
			IContext context,
			ISettings connection_settings,
			ISettings upload_settings,
			IFieldSetDefinition upload_field_set)
		{
			// Available field types
			upload_field_set.AvailableFieldTypes = UploadFieldTypes.CommonTypes;

			// Allow custom upload fields
			upload_field_set.AllowArbitraryFieldNameEntry = true;

			// These header names must match the case labels in ReadHeaderFields exactly, as that
			// switch is what maps them; a renamed field here would be ignored on upload.
			upload_field_set.AddField("Invoice Number", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255);
			upload_field_set.AddField("Invoice Date", "", false, UploadFieldTypes.DateTypes, UploadFieldTypes.Date, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.DataEntryOnly);
			upload_field_set.AddField("Customer Purchase Order Number", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255);
			upload_field_set.AddField("Customer", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.DataEntryOnly, true);
			upload_field_set.AddField("Promised Date", "", false, UploadFieldTypes.DateTypes, UploadFieldTypes.Date, 0, UploadFieldTypes.STRING_MAX_LENGTH_255);
			upload_field_set.AddField("Ship To Address", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255);

			// Payment terms fields: "Discount Date" and "Balance Due Date" are declared as strings
			// but are parsed as integers in ReadHeaderFields.
			upload_field_set.AddField("Payment Is Due", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.BlankValuesOnly, true);
			upload_field_set.AddField("Discount Date", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255);
			upload_field_set.AddField("Balance Due Date", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255);
			upload_field_set.AddField("Discount For Early Payment", "", false, UploadFieldTypes.DecimalTypes, UploadFieldTypes.Decimal, 0, UploadFieldTypes.STRING_MAX_LENGTH_255);
			upload_field_set.AddField("Monthly Charge For Late Payment", "", false, UploadFieldTypes.DecimalTypes, UploadFieldTypes.Decimal, 0, UploadFieldTypes.STRING_MAX_LENGTH_255);

			upload_field_set.AddField("Is Tax Inclusive", "Y", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.DataEntryOnly);  // can't use boolean type here as the default/empty value would be false, not null.
			upload_field_set.AddField("Net Total", "", false, UploadFieldTypes.CurrencyTypes, UploadFieldTypes.Currency, 0, UploadFieldTypes.STRING_MAX_LENGTH_255);
			upload_field_set.AddField("Freight Total", "", false, UploadFieldTypes.CurrencyTypes, UploadFieldTypes.Currency, 0, UploadFieldTypes.STRING_MAX_LENGTH_255);
			upload_field_set.AddField("Freight Tax Code", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.BlankValuesOnly, true);
			upload_field_set.AddField("Tax Total", "", false, UploadFieldTypes.CurrencyTypes, UploadFieldTypes.Currency, 0, UploadFieldTypes.STRING_MAX_LENGTH_255);
			upload_field_set.AddField("Gross Total", "", false, UploadFieldTypes.CurrencyTypes, UploadFieldTypes.Currency, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.DataEntryOnly);
			upload_field_set.AddField("Category", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.BlankValuesOnly, true);
			upload_field_set.AddField("Sales Person", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.BlankValuesOnly, true);

			upload_field_set.AddField("Comments", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255);
			upload_field_set.AddField("Shipping Method", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.BlankValuesOnly, true);
			upload_field_set.AddField("Journal Memo", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255);
			upload_field_set.AddField("Referral Source", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255);
			upload_field_set.AddField("Invoice Delivery Status", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255);
			upload_field_set.AddField("Sales Order", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255);

			// Field holding the path to an index file containing line item information
			upload_field_set.AddField(LINE_ITEMS_INDEX_PATH_FIELD_NAME, "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255);

			// Built-in line fields are those common to every layout; layout-specific line fields
			// are added by GetCustomUploadFields. "Skip Line" is read as a boolean, and a true
			// value drops that line from the invoice.
			upload_field_set.AddField("Line: Skip Line", "", false, UploadFieldTypes.BooleanTypes, UploadFieldTypes.Boolean, 0, 0);
			upload_field_set.AddField("Line: Description", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255);
			upload_field_set.AddField("Line: Job", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.BlankValuesOnly, true);
			upload_field_set.AddField("Line: Tax Code", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.DataEntryOnly, true);
			upload_field_set.AddField("Line: Total", "", false, UploadFieldTypes.CurrencyTypes, UploadFieldTypes.Currency, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.DataEntryOnly);

			return ActionResult.Success;
		}

		/// <summary>
		/// Gets the custom upload fields provided by this action that can be added to a field set.
		/// </summary>
		/// <param name="context">Connector context.</param>
		/// <param name="connection_settings">Connection settings.</param>
		/// <param name="upload_settings">Channel settings.</param>
		/// <param name="current_field_set">Current field set.</param>
		/// <param name="custom_fields">Set of custom fields that can be added to a field set.</param>
		/// <returns>Action result.</returns>
		public ActionResult GetCustomUploadFields(
			IContext context,
			ISettings connection_settings,
			ISettings upload_settings,
			IFieldSet current_field_set,
			ICustomFields custom_fields)
		{
			try
			{
				// Both settings are read on each call, so changing the invoice type or pay option
				// changes the custom fields offered the next time this runs.
				var invoice_type = upload_settings[INVOICE_TYPE].Value;
				var pay_invoice = upload_settings[PAY_INVOICE].Checked;

				#region Attempt to add invoice type fields

				// An invoice type matching none of the five cases adds no layout-specific line
				// fields and still returns Success.
				switch (invoice_type)
				{
					case SalesInvoiceTypes.Service:
						context.LogDebugMessage(LogLevel.Debug, $"Adding {SalesInvoiceTypes.Service.ToLower()} invoice line fields");
						// Service and Miscellaneous lines are posted against a ledger account, so
						// both add only "Line: Account".
						custom_fields.AddField("Line: Account", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.SetEntryOnly, true);
						break;
					case SalesInvoiceTypes.Professional:
						context.LogDebugMessage(LogLevel.Debug, $"Adding {SalesInvoiceTypes.Professional.ToLower()} invoice line fields");
						// Professional adds a per-line date as well as the account.
						custom_fields.AddField("Line: Account", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.SetEntryOnly, true);
						custom_fields.AddField("Line: Date", "", false, UploadFieldTypes.DateTypes, UploadFieldTypes.Date, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.BlankValuesOnly);
						break;
					case SalesInvoiceTypes.Item:
						context.LogDebugMessage(LogLevel.Debug, $"Adding {SalesInvoiceTypes.Item.ToLower()} invoice line fields");
						// Item lines refer to an inventory item with a ship quantity; unit price
						// and discount percent are optional.
						custom_fields.AddField("Line: Ship Quantity", "", false, UploadFieldTypes.DecimalTypes, UploadFieldTypes.Decimal, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.SetEntryOnly);
						custom_fields.AddField("Line: Discount Percent", "", false, UploadFieldTypes.DecimalTypes, UploadFieldTypes.Decimal, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.BlankValuesOnly);
						custom_fields.AddField("Line: Inventory Item", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.SetEntryOnly, true);
						custom_fields.AddField("Line: Unit Price", "", false, UploadFieldTypes.CurrencyTypes, UploadFieldTypes.Currency, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.BlankValuesOnly);
						break;
					case SalesInvoiceTypes.Miscellaneous:
						context.LogDebugMessage(LogLevel.Debug, $"Adding {SalesInvoiceTypes.Miscellaneous.ToLower()} invoice line fields");
						custom_fields.AddField("Line: Account", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.SetEntryOnly, true);
						break;
					case SalesInvoiceTypes.TimeBilling:
						context.LogDebugMessage(LogLevel.Debug, $"Adding {SalesInvoiceTypes.TimeBilling.ToLower()} invoice line fields");
						// Time billing lines carry an activity or inventory item with hours, units
						// and a rate; the date and rate may be left blank.
						custom_fields.AddField("Line: Activity", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.SetEntryOnly, true);
						custom_fields.AddField("Line: Inventory Item", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.SetEntryOnly, true);
						custom_fields.AddField("Line: Date", "", false, UploadFieldTypes.DateTypes, UploadFieldTypes.Date, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.BlankValuesOnly);
						custom_fields.AddField("Line: Hours", "", false, UploadFieldTypes.DecimalTypes, UploadFieldTypes.Decimal, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.SetEntryOnly);
						custom_fields.AddField("Line: Units", "", false, UploadFieldTypes.DecimalTypes, UploadFieldTypes.Decimal, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.SetEntryOnly);
						custom_fields.AddField("Line: Rate", "", false, UploadFieldTypes.DecimalTypes, UploadFieldTypes.Decimal, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.BlankValuesOnly);
						break;
				}

				#endregion Attempt to add invoice type fields

				#region Attempt to add payment fields

				// Payment fields are offered only when "Pay Bill" is checked; UploadDocument reads
				// them only under the same setting.
				if (pay_invoice)
				{
					context.LogDebugMessage(LogLevel.Debug, "Adding payment fields");
					custom_fields.AddField("Payment: Account", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.SetEntryOnly, true);
					custom_fields.AddField("Payment: Date", "", false, UploadFieldTypes.DateTypes, UploadFieldTypes.Date, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.SetEntryOnly);
					custom_fields.AddField("Payment: Total", "", false, UploadFieldTypes.DecimalTypes, UploadFieldTypes.Decimal, 0, UploadFieldTypes.STRING_MAX_LENGTH_255, ValueRequiredTypes.SetEntryOnly);
					custom_fields.AddField("Payment: Method", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255);
					custom_fields.AddField("Payment: Memo", "", false, UploadFieldTypes.StringTypes, "String", 0, UploadFieldTypes.STRING_MAX_LENGTH_255);
				}

				#endregion Attempt to add payment fields

				return ActionResult.Success;
			}
			catch (Exception ex)
			{
				// Any failure is logged with its exception and shown to the user as one message,
				// and Error is returned.
				context.LogException(LogLevel.Error, ex, false);
				context.LogUserErrorMessage($"{ nameof(GetCustomUploadFields) } Ex: { ex.Message }");
				return ActionResult.Error;
			}
		}

		/// <summary>
		/// Browse the static fields.
		/// </summary>
		/// <param name="context">Connector context.</param>
		/// <param name="connection_settings">Connection settings.</param>
		/// <param name="upload_settings">Upload settings.</param>
		/// <param name="current_field_set">Upload field set definition initialised for the current action.</param>
		/// <param name="field_name">Name of the field that browsing requires a value for.</param>
		/// <param name="field_value">Browsed value for selected field.</param>
		/// <returns>Action result.</returns>
		public ActionResult BrowseStaticFieldValue(
			IContext context,
			ISettings connection_settings,
			ISettings upload_settings,
			IFieldSet current_field_set,
			string field_name,
			ref string field_value)
		{
			try
			{
				// With no client there is nothing to browse against; the failure has already been
				// reported to the user.
				if (!_connector.GetOrCreateClient(context, connection_settings, out var connection))
				{
					// User notified in called function
					return ActionResult.Error;
				}

				// Payment fields browsing
				if (field_name.StartsWith(PAYMENT_FIELD_PREFIX))
				{
					// Payment names are matched case-sensitively here, and the prefix is cut off
					// before dispatch, e.g. "Payment: Account" becomes "Account". This check runs
					// before the line check, so payment fields never reach the line browser.
					field_name = field_name.Substring(PAYMENT_FIELD_PREFIX.Length);
					return BrowsePaymentStaticFieldValue(context, connection, field_name, ref field_value);
				}

				// Line fields browsing
				if (LineUploadField.IsLineField(field_name))
				{
					// Only the line-local name is passed on; the line number is discarded, since
					// every line of a field browses the same list.
					LineUploadField.SplitName(field_name, out _, out var name);
					return BrowseLineItemStaticFieldValue(context, connection, name, ref field_value);
				}

				// Header fields browsing
				return BrowseHeaderStaticFieldValue(context, connection, field_name, ref field_value);
			}
			catch (Exception ex)
			{
				context.LogException(LogLevel.Error, ex, false);
				context.LogUserErrorMessage($"{ nameof(BrowseStaticFieldValue) } Ex: { ex.Message }");
				return ActionResult.Error;
			}
		}

		/// <summary>
		/// Upload a document to MYOB.
		/// </summary>
		/// <param name="context">Connector context.</param>
		/// <param name="connection_settings">Connection settings.</param>
		/// <param name="upload_settings">Upload settings.</param>
		/// <param name="upload_field_set">Upload field set values.</param>
		/// <param name="document_path">Path to document.</param>
		/// <param name="index_file_path">Path to index file if one exists.</param>
		/// <param name="document_references">References associated with the uploaded document.</param>
		/// <param name="document_info">Document info.</param>
		/// <returns>Action result.</returns>
		public ActionResult UploadDocument(
			IContext context,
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
				// Every later step, from header lookups that resolve names to UIDs through to
				// posting, needs this client, so upload stops here if it cannot be created.
				if (!_connector.GetOrCreateClient(context, connection_settings, out var connection))
				{
					// User notified in called function
					return ActionResult.Error;
				}

				var upload_fields = upload_field_set.Fields;
				context.LogDebugMessage(LogLevel.Debug, "Extracting header field values");
				// Header values are read first into a new SalesInvoice; line items are appended to
				// its Items afterwards from one of two sources.
				var sales_invoice = ReadHeaderFields(context, connection, upload_fields);

				// This indexer is used without a null check, so the upload relies on the field set
				// holding this built-in field.
				var index_file_path_field = upload_fields[LINE_ITEMS_INDEX_PATH_FIELD_NAME];
				var line_items_index_file_path = index_file_path_field.Value;
				// A blank or whitespace-only path means lines come from the numbered line fields;
				// otherwise each CSV data row becomes one line.
				if (string.IsNullOrWhiteSpace(line_items_index_file_path))
				{
					context.LogDebugMessage(LogLevel.Debug, "Extracting invoice line from upload fields");
					sales_invoice.Items.AddRange(ReadLineItemsFields(context, connection, upload_fields));
				}
				else
				{
					context.LogDebugMessage(LogLevel.Debug, "Extracting invoice line(s) from line items index file");
					sales_invoice.Items.AddRange(ReadLineItemsFromIndexFile(context, connection, upload_fields, line_items_index_file_path));
				}

				#region Upload as one of the valid sales invoice types

				// The invoice type setting selects the InvoiceLayoutType passed to the client;
				// each of the five known types maps to the layout of the same name.
				var invoice_type = upload_settings[INVOICE_TYPE].Value;
				context.LogDebugMessage(LogLevel.Debug, $"Upload Bill Type = { invoice_type }");
				Guid invoice_uid = Guid.Empty;
				string error = "";
				bool upload_ok = false;
				// If the setting matches none of the cases, upload_ok stays false and the empty
				// error text is reported below.
				switch (invoice_type)
				{
					case SalesInvoiceTypes.Item:
						upload_ok = connection.UploadSalesInvoice(InvoiceLayoutType.Item, sales_invoice, out invoice_uid, out error);
						break;
					case SalesInvoiceTypes.Miscellaneous:
						upload_ok = connection.UploadSalesInvoice(InvoiceLayoutType.Miscellaneous, sales_invoice, out invoice_uid, out error);
						break;
					case SalesInvoiceTypes.Professional:
						upload_ok = connection.UploadSalesInvoice(InvoiceLayoutType.Professional, sales_invoice, out invoice_uid, out error);
						break;
					case SalesInvoiceTypes.Service:
						upload_ok = connection.UploadSalesInvoice(InvoiceLayoutType.Service, sales_invoice, out invoice_uid, out error);
						break;
					case SalesInvoiceTypes.TimeBilling:
						upload_ok = connection.UploadSalesInvoice(InvoiceLayoutType.TimeBilling, sales_invoice, out invoice_uid, out error);
						break;
				}

				// The client fills error when posting fails; nothing has been created, so the
				// method can stop here.
				if (!upload_ok)
				{
					context.LogUserErrorMessage(error);
					return ActionResult.Error;
				}

				#endregion Upload as one of the valid sales invoice types

				#region Add invoice document references to drive data from

				context.LogDebugMessage(LogLevel.Debug, "Attempting to get bill purchase number");
				// The stored invoice is fetched by the UID returned from posting so that the
				// references use the number held in the company file.
				var invoice = connection.GetInvoiceByUid(invoice_uid, out error);
				if (invoice == null)
				{
					context.LogUserErrorMessage(error);
					return ActionResult.Error;
				}

				context.LogDebugMessage(LogLevel.Debug, $"Invoice number = { invoice.Number }");
				// Two references are added, the invoice number as a string and the UID as a GUID,
				// each with the same text in all three value slots.
				document_references.Add("InvoiceNumber", "Invoice Number", invoice.Number, invoice.Number, invoice.Number, DocumentReferenceTypes.String);
				document_references.Add("InvoiceUid", "Invoice UID", invoice_uid.ToString(), invoice_uid.ToString(), invoice_uid.ToString(), DocumentReferenceTypes.GUID);

				#region Pay invoice if required

				var pay_invoice = upload_settings[PAY_INVOICE].Checked;
				// References are added before payment, so a failed payment still leaves them in
				// place even though Error is returned.
				if (pay_invoice)
				{
					// A payment is linked to a customer, so a blank Customer field stops the
					// payment after the invoice has already been posted.
					if (string.IsNullOrEmpty(upload_fields["Customer"].Value))
					{
						context.LogDebugMessage(LogLevel.Info, "Customer UID is required to pay bill");
						context.LogUserErrorMessage("Customer UID is required to pay bill");
						return ActionResult.Error;
					}

					var customer_uid = StringConverter.ConvertToGuid(upload_fields["Customer"].Value);
					// Unlike the browse path, this filter matches the prefix ignoring case, so
					// "payment: total" is picked up too.
					var payment_fields = upload_fields.Where((f) => f.Name.StartsWith(PAYMENT_FIELD_PREFIX, StringComparison.InvariantCultureIgnoreCase));
					context.LogDebugMessage(LogLevel.Debug, "Extracting payment field values from upload fields");
					CustomerPaymentFields customer_payment_fields = ReadPaymentFields(context, payment_fields, customer_uid);

					// The message tells the user that the invoice exists, because only the payment
					// step failed.
					if (!connection.PayCustomerInvoice(customer_payment_fields, invoice_uid, out error))
					{
						context.LogUserErrorMessage("Invoice uploaded okay, but payment failed with error: " + error);
						return ActionResult.Error;
					}
				}

				#endregion Pay invoice if required

				#endregion Add invoice document references to drive data from

				return ActionResult.Success;
			}
			catch (Exception ex)
			{
				context.LogException(LogLevel.Error, ex, false);
				context.LogUserErrorMessage($"{ nameof(UploadDocument) } Ex: { ex.Message }");
				return ActionResult.Error;
			}
		}

		#endregion ITask Members

		#region Private Methods

		/// <summary>
		/// Builds the invoice header by matching each non-empty field name against a fixed list of
		/// case labels; names not listed, including custom fields, are skipped without error.
		/// </summary>
		private static SalesInvoice ReadHeaderFields(IContext context, ApiClient connection, IEnumerable<ITargetField> upload_fields)
		{
			var sales_invoice = new SalesInvoice();
			// Matches names starting with "Line" or "Payment", in any case, and having a colon
			// later. "Line: Total" and "Payment: Memo" match and are skipped, while "Payment Is
			// Due" and "Line Items Index Path" have no colon and pass through.
			var line_items_reg_ex = new Regex(@"^(Line|Payment).*:", RegexOptions.IgnoreCase);

			foreach (var field in upload_fields)
			{
				// Skip the line items as we will extract them separately, and ignore empty values
				if (line_items_reg_ex.IsMatch(field.Name) || string.IsNullOrEmpty(field.Value))
				{
					continue;
				}

				context.LogDebugMessage(LogLevel.Debug, $"Setting '{ field.Name }' = '{ field.Value }'");
				switch (field.Name)
				{
					case "Customer Purchase Order Number": sales_invoice.CustomerPurchaseOrderNumber = field.Value; break;
					// Customer, Category and Sales Person values are parsed directly as GUIDs,
					// whereas Sales Order and Freight Tax Code are resolved through UploadHelper
					// with the client.
					case "Customer": sales_invoice.CustomerUID = StringConverter.ConvertToGuid(field.Value); break;
					case "Category": sales_invoice.CategoryUID = StringConverter.ConvertToGuid(field.Value); break;
					case "Invoice Number": sales_invoice.InvoiceNumber = field.Value; break;
					case "Invoice Date": sales_invoice.Date = StringConverter.ConvertToDate(field.Value); break;
					case "Promised Date": sales_invoice.PromisedDate = StringConverter.ConvertToDate(field.Value); break;
					case "Sales Order": sales_invoice.SalesOrderUID = UploadHelper.GetSalesOrderUidFromFieldValue(context, connection, field.Value); break;
					case "Sales Person": sales_invoice.SalesPersonUID = StringConverter.ConvertToGuid(field.Value); break;
					case "Comments": sales_invoice.Comment = field.Value; break;
					case "Journal Memo": sales_invoice.JournalMemo = field.Value; break;
					case "Net Total": sales_invoice.NetTotal = StringConverter.ConvertToCurrency(field.Value); break;
					case "Tax Total": sales_invoice.TaxTotal = StringConverter.ConvertToCurrency(field.Value); break;
					case "Gross Total": sales_invoice.GrossTotal = StringConverter.ConvertToCurrency(field.Value); break;
					case "Is Tax Inclusive": sales_invoice.IsTaxInclusive = StringConverter.ConvertToBoolean(field.Value); break;
					case "Freight Total": sales_invoice.FreightTotal = StringConverter.ConvertToCurrency(field.Value); break;
					case "Freight Tax Code": sales_invoice.FreightTaxCodeUID = UploadHelper.GetTaxCodeUidFromFieldValue(context, connection, field.Value); break;
					case "Ship To Address": sales_invoice.ShipToAddress = field.Value; break;
					case "Shipping Method": sales_invoice.ShippingMethod = field.Value; break;
					case "Referral Source": sales_invoice.ReferralSource = field.Value; break;
					case "Invoice Delivery Status": sales_invoice.InvoiceDeliveryStatus = EnumUtil.GetValue<DocumentAction>(field.Value); break;
					// Terms is used without creating it here, so this relies on SalesInvoice
					// supplying a Terms instance.
					case "Payment Is Due": sales_invoice.Terms.PaymentIsDue = EnumUtil.GetValue<TermsPaymentType>(field.Value); break;
					// The decimal parse is cast to double to suit the Terms properties.
					case "Monthly Charge For Late Payment": sales_invoice.Terms.MonthlyChargeForLatePayment = (double)StringConverter.ConvertToDecimal(field.Value); break;
					case "Balance Due Date": sales_invoice.Terms.BalanceDueDate = StringConverter.ConvertToInteger(field.Value); break;
					case "Discount Date": sales_invoice.Terms.DiscountDate = StringConverter.ConvertToInteger(field.Value); break;
					case "Discount For Early Payment": sales_invoice.Terms.DiscountForEarlyPayment = (double)StringConverter.ConvertToDecimal(field.Value); break;
				}
			}

			return sales_invoice;
		}

		/// <summary>
		/// Builds one SalesLineItem per line number found in the line fields, in ascending
		/// line-number order, leaving out lines whose Skip Line value is true.
		/// </summary>
		private static IEnumerable<SalesLineItem> ReadLineItemsFields(IContext context, ApiClient connection, IEnumerable<ITargetField> upload_fields)
		{
			var line_items = new List<SalesLineItem>();
			var lines = upload_fields
				.Where(field => LineUploadField.IsLineField(field))
				.Select(field => new LineUploadField(field))
				.GroupBy(field => field.LineNo)
				.OrderBy(group => group.Key)
				.ToList();

			var line_no = 0;
			foreach (var line in lines)
			{
				line_no++;
				// A blank or missing Skip Line value keeps the line; only a non-empty value
				// converting to true drops it.
				var skip_line = line.FirstOrDefault(field => field.Name == SKIP_LINE_FIELD_NAME)?.Value;
				if (!string.IsNullOrEmpty(skip_line) && StringConverter.ConvertToBoolean(skip_line))
				{
					context.LogDebugMessage(LogLevel.Debug, $"Skipping line #{ line_no }");
					continue;
				}

				context.LogDebugMessage(LogLevel.Debug, $"Processing line #{ line_no }");
				var sales_line_item = new SalesLineItem();
				// Each field in the group sets at most one property; a name with no case label,
				// such as "Skip Line" itself, leaves the item unchanged.
				foreach (var field in line)
				{
					if (string.IsNullOrEmpty(field.Value))
					{
						continue;  // no value to set
					}

					context.LogDebugMessage(LogLevel.Debug, $"Setting '{ field.Name }' = '{ field.Value }'");
					switch (field.Name)
					{
						case "Description": sales_line_item.Description = field.Value; break;
						case "Job": sales_line_item.JobUID = UploadHelper.GetJobUidFromFieldValue(context, connection, field.Value); break;
						case "Tax Code": sales_line_item.TaxCodeUID = UploadHelper.GetTaxCodeUidFromFieldValue(context, connection, field.Value); break;
						case "Activity": sales_line_item.ActivityUID = UploadHelper.GetActivityUidFromFieldValue(context, connection, field.Value); break;
						case "Total": sales_line_item.Total = StringConverter.ConvertToCurrency(field.Value); break;
						case "Account": sales_line_item.AccountUID = UploadHelper.GetAccountUidFromFieldValue(context, connection, field.Value); break;
						case "Date": sales_line_item.Date = StringConverter.ConvertToDate(field.Value); break;
						case "Ship Quantity": sales_line_item.ShipQuantity = StringConverter.ConvertToDecimal(field.Value); break;
						case "Discount Percent": sales_line_item.DiscountPercent = StringConverter.ConvertToDecimal(field.Value); break;
						case "Inventory Item": sales_line_item.ItemUID = UploadHelper.GetItemUidFromFieldValue(context, connection, field.Value); break;
						case "Units": sales_line_item.Units = StringConverter.ConvertToCurrency(field.Value); break;
						case "Unit Price": sales_line_item.UnitPrice = StringConverter.ConvertToCurrency(field.Value); break;
						case "Hours": sales_line_item.Hours = StringConverter.ConvertToCurrency(field.Value); break;
						case "Rate": sales_line_item.Rate = StringConverter.ConvertToCurrency(field.Value); break;
					}
				}

				// A line whose fields are all blank still adds an empty item, as only Skip Line
				// removes a line.
				line_items.Add(sales_line_item);
			}

			return line_items;
		}

		/// <summary>
		/// Here each line field's value is not data but a CSV column name; for every data row, the
		/// row's value in that column fills the named property.
		/// </summary>
		private static IEnumerable<SalesLineItem> ReadLineItemsFromIndexFile(IContext context, ApiClient connection, IEnumerable<ITargetField> upload_fields, string index_file_path)
		{
			var line_items = new List<SalesLineItem>();

			var csv = CsvReader.Open(index_file_path, true, true, true, context);
			// Row 0 is the header, so a file with one line or fewer has no data rows and the
			// upload fails through the exception handler in UploadDocument.
			if (csv.LineCount <= 1)
			{
				throw new Exception("CSV processing requires a header row and at least 1 line data row");
			}

			// Only line fields that name a column are kept; a blank field has no column to read.
			var line_upload_fields = upload_fields
				.Where(field => LineUploadField.IsLineField(field) && !string.IsNullOrEmpty(field.Value))
				.Select(field => new LineUploadField(field));

			// Starts at 1 to skip the header row; line_no here is the CSV row index, e.g. rows 1
			// to 4 in a five-line file.
			for (int line_no = 1; line_no < csv.LineCount; line_no++)
			{
				var line_data = csv[line_no];
				// The Skip Line field names a column, and a row is skipped when that column's
				// value converts to true.
				var skip_line_column = line_upload_fields.FirstOrDefault(field => field.Name == SKIP_LINE_FIELD_NAME)?.Value;
				if (!string.IsNullOrEmpty(skip_line_column) && StringConverter.ConvertToBoolean(line_data.GetColumnValue(skip_line_column)))
				{
					context.LogDebugMessage(LogLevel.Debug, $"Skipping line #{ line_no }");
					continue;  // Skip
				}

				context.LogDebugMessage(LogLevel.Debug, $"Processing line #{ line_no }");
				var sales_line_item = new SalesLineItem();
				foreach (var field in line_upload_fields)
				{
					// For example, if "Line: Total" holds "Amount", each row's Amount column
					// becomes that line's Total; an empty cell leaves Total unset.
					var value = line_data.GetColumnValue(field.Value);
					if (string.IsNullOrEmpty(value))
					{
						continue;  // no value to set
					}

					context.LogDebugMessage(LogLevel.Debug, $"Setting '{ field.Name }' = '{ value }'");
					switch (field.Name)
					{
						case "Description": sales_line_item.Description = value; break;
						case "Job": sales_line_item.JobUID = UploadHelper.GetJobUidFromFieldValue(context, connection, value); break;
						case "Tax Code": sales_line_item.TaxCodeUID = UploadHelper.GetTaxCodeUidFromFieldValue(context, connection, value); break;
						case "Activity": sales_line_item.ActivityUID = UploadHelper.GetActivityUidFromFieldValue(context, connection, value); break;
						case "Total": sales_line_item.Total = StringConverter.ConvertToCurrency(value); break;
						case "Account": sales_line_item.AccountUID = UploadHelper.GetAccountUidFromFieldValue(context, connection, value); break;
						case "Date": sales_line_item.Date = StringConverter.ConvertToDate(value); break;
						case "Ship Quantity": sales_line_item.ShipQuantity = StringConverter.ConvertToDecimal(value); break;
						case "Discount Percent": sales_line_item.DiscountPercent = StringConverter.ConvertToDecimal(value); break;
						case "Inventory Item": sales_line_item.ItemUID = UploadHelper.GetItemUidFromFieldValue(context, connection, value); break;
						case "Units": sales_line_item.Units = StringConverter.ConvertToCurrency(value); break;
						case "Unit Price": sales_line_item.UnitPrice = StringConverter.ConvertToCurrency(value); break;
						case "Hours": sales_line_item.Hours = StringConverter.ConvertToCurrency(value); break;
						case "Rate": sales_line_item.Rate = StringConverter.ConvertToCurrency(value); break;
					}
				}

				// Every row not skipped adds an item, even one whose mapped cells are all empty.
				line_items.Add(sales_line_item);
			}

			return line_items.ToArray();
		}

		/// <summary>
		/// Builds the payment from fields already filtered to the payment prefix, with the customer
		/// UID fixed before any field is applied.
		/// </summary>
		private static CustomerPaymentFields ReadPaymentFields(IContext context, IEnumerable<ITargetField> upload_fields, Guid customer_uid)
		{
			var customer_payment_fields = new CustomerPaymentFields();
			customer_payment_fields.CustomerUID = customer_uid;

			foreach (var field in upload_fields)
			{
				if (string.IsNullOrEmpty(field.Value))
				{
					continue;  // no value to set, skip
				}

				// The prefix length is removed without checking case, which works because the
				// caller's filter guarantees a prefix of the same length.
				var name = field.Name.Substring(PAYMENT_FIELD_PREFIX.Length);
				context.LogDebugMessage(LogLevel.Debug, $"Setting '{ name }' = '{ field.Value }'");
				switch (name)
				{
					// The payment account is parsed directly as a GUID, unlike line accounts,
					// which are resolved through UploadHelper.
					case "Account": customer_payment_fields.AccountUID = StringConverter.ConvertToGuid(field.Value); break;
					case "Date": customer_payment_fields.Date = StringConverter.ConvertToDate(field.Value); break;
					case "Method": customer_payment_fields.PaymentMethod = field.Value; break;
					case "Memo": customer_payment_fields.Memo = field.Value; break;
					// "Total" maps to the payment Amount.
					case "Total": customer_payment_fields.Amount = StringConverter.ConvertToCurrency(field.Value); break;
				}
			}

			return customer_payment_fields;
		}

		#endregion Private Methods
	}
}
