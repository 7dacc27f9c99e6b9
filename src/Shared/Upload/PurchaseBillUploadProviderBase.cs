/*
 * Gives purchase bill upload providers shared field-name constants and three helpers that let a
 * user pick a value for a header, line or payment field from a modal search form. Each helper
 * matches the field name and opens the matching search form over context.OwnerWindow. The form is
 * given a lambda that fetches matching records through the ApiClient. On OK, the chosen record's
 * UID, or a purchase order's Number, is written into the ref field_value. Unmatched names and
 * dialogs not closed with OK return NoValue and leave field_value as passed in, while exceptions
 * are logged and reported as Fail.
 */
namespace PriraTor.Connectors.MyobAccountRight.Shared.Upload
{
	using Library;
	using MYOB.AccountRight.SDK.Contracts.Version2.Contact;
	using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;
	using OData;
	using Sdk.Client;
	using Sdk.Core;
	using System;
    using Forms;
    using System.Linq;
    using System.Windows.Forms;

    /// <summary>
    /// Holds only nested constant classes, two string constants and static helpers, so derived
    /// providers call the helpers without any instance state.
    /// </summary>
    internal abstract class PurchaseBillUploadProviderBase
	{
        #region Static Values

        protected static class PurchaseBillTypes
        {
            #region Constants

            public const string Service = "Service";
            public const string Item = "Item";
            public const string Professional = "Professional";
            public const string Miscellaneous = "Miscellaneous";

            #endregion

            /// <summary>
            /// Builds a new array on each read, in the order Service, Item, Professional,
            /// Miscellaneous, so a caller can change the returned array without affecting later
            /// reads.
            /// </summary>
            public static string[] All => new[]
            {
                Service,
                Item,
                Professional,
                Miscellaneous
            };
        }

        /// <summary>
        /// The string values here are the case labels in BrowseHeaderStaticFieldValue, so editing
        /// one changes which incoming field name opens a search form.
        /// </summary>
        protected static class HeaderFieldNames
        {
            #region Constants

            public const string Supplier = "Supplier";
            public const string Category = "Category";
            public const string InvoiceNumber = "Invoice Number";
            public const string InvoiceDate = "Invoice Date";
            public const string PurchaseOrder = "Purchase Order";
            /// <summary>
            /// Routed to the same purchase order search as PurchaseOrder.
            /// </summary>
            public const string ConvertPurchaseOrderToBill = "Convert Purchase Order To Bill";
            public const string Comments = "Comments";
            public const string NetTotal = "Net Total";
            public const string TaxTotal = "Tax Total";
            public const string GrossTotal = "Gross Total";
            public const string IsTaxInclusive = "Is Tax Inclusive";
            public const string JournalMemo = "Journal Memo";
            public const string FreightTotal = "Freight Total";
            public const string FreightTaxCode = "Freight Tax Code";
            public const string ForeignCurrency = "Foreign Currency";
            #endregion
        }

        /// <summary>
        /// The string values, not the constant names, are what field names are matched against; for
        /// example Quantity matches "Bill Quantity".
        /// </summary>
        protected static class LineFieldNames
        {
            #region Constants

            public const string Description = "Description";
            public const string Job = "Job";
            public const string TaxCode = "Tax Code";
            public const string Total = "Total";
            public const string Account = "Account";
            public const string Date = "Date";
            public const string Quantity = "Bill Quantity";
            public const string DiscountPercent = "Discount percent";
            public const string InventoryItem = "Inventory Item";
            public const string ReceivedQuantity = "Received Quantity";
            public const string UnitPrice = "Unit Price";

            #endregion
        }

        /// <summary>
        /// Kept apart from LineFieldNames even where the strings match, because only
        /// BrowsePaymentStaticFieldValue matches against these.
        /// </summary>
        protected static class PaymentFieldNames
        {
            #region Constants

            public const string Account = "Account";
            public const string Date = "Date";
            public const string Total = "Total";
            public const string Memo = "Memo";
            #endregion
        }
        #endregion
        protected const string BILL_TYPE = "BillType";
        protected const string PAY_BILL = "PayBill";

        /// <summary>
        /// The switch compares field_name exactly and case-sensitively. For example, "Supplier"
        /// opens the supplier search and, on OK, sets field_value to that supplier's UID and
        /// returns Ok. "Net Total" matches no case and returns NoValue with field_value unchanged.
        /// </summary>
        protected static ActionResult BrowseHeaderStaticFieldValue(IContext context, ApiClient connection, string field_name, ref string field_value)
		{
			try
			{
                #region HeaderFields
                switch (field_name)
				{
					case HeaderFieldNames.Category:
						using (CategorySearch_Form form = new CategorySearch_Form())
						{
							Category selected_item = null;
							context.LogDebugMessage(LogLevel.Debug, "Displaying search form for category lookup");
							// The lambda runs each time the dialog searches, so each query and
							// refresh goes to the server with the typed text. An exception that
							// escapes is logged once by the catch below.
							if (form.ShowDialog(context, null, context.OwnerWindow, "Search for Category", (query, refresh) => connection.GetCategories(query.Text, false, refresh), false, connection.ServerAllowsToLowerMethod, null, out selected_item) == DialogResult.OK)
							{
								// The UID is stored as the Guid's string form, so a later step
								// reading this field gets an identifier, not the category's
								// display name.
								field_value = selected_item.UID.ToString();
								return ActionResult.Ok;
							}
						}
					break;

					case HeaderFieldNames.Supplier:
						using (SupplierSearch_Form form = new SupplierSearch_Form())
						{
							Supplier selected_supplier = null;
							context.LogDebugMessage(LogLevel.Debug, "Displaying search form for supplier lookup");
							if (form.ShowDialog(context, null, context.OwnerWindow, "Search for Supplier", (query, refresh) => connection.GetSuppliers(query.Text, false, refresh), false, connection.ServerAllowsToLowerMethod, null, out selected_supplier) == DialogResult.OK)
							{
								field_value = selected_supplier.UID.ToString();
								return ActionResult.Ok;
							}
						}
						break;

					// Both field names share one lookup. It returns the order's Number instead of
					// a UID, so these fields carry the number text a user would recognise.
					case HeaderFieldNames.PurchaseOrder:
					case HeaderFieldNames.ConvertPurchaseOrderToBill:
						using (PurchaseOrderSearch_Form form = new PurchaseOrderSearch_Form())
						{
							MYOB.AccountRight.SDK.Contracts.Version2.Purchase.PurchaseOrder selected_purchase_order = null;
							context.LogDebugMessage(LogLevel.Debug, "Displaying search form for purchase order lookup");
							if (form.ShowDialog(context, null, context.OwnerWindow, "Search for Purchase Order", (query, refresh) => connection.GetPurchaseOrders(query.Text, false, refresh), false, connection.ServerAllowsToLowerMethod, null, out selected_purchase_order) == DialogResult.OK)
							{
								field_value = selected_purchase_order.Number;
								return ActionResult.Ok;
							}
						}
						break;

					// Freight tax code uses the same tax code search as the line item TaxCode
					// field and likewise stores the UID.
					case HeaderFieldNames.FreightTaxCode:
						using (TaxCodeSearch_Form form = new TaxCodeSearch_Form())
						{
							TaxCode selected_item = null;
							context.LogDebugMessage(LogLevel.Debug, "Displaying search form for tax code lookup");
							if (form.ShowDialog(context, null, context.OwnerWindow, "Search for Tax Code", (query, refresh) => connection.GetTaxCodes(query.Text, false, refresh), false, connection.ServerAllowsToLowerMethod, null, out selected_item) == DialogResult.OK)
							{
								field_value = selected_item.UID.ToString();
								return ActionResult.Ok;
							}
						}
						break;
					// Currency selection stores the currency UID; a cancelled dialog breaks out of
					// the using block and falls through to NoValue.
					case HeaderFieldNames.ForeignCurrency:
						using (CurrencySearch_Form form = new CurrencySearch_Form())
						{
							Currency selected_item = null;
							context.LogDebugMessage(LogLevel.Debug, "Displaying search form for currency lookup");
							if (form.ShowDialog(context, null, context.OwnerWindow, "Search for Currency", (query, refresh) => connection.GetCurrencies(query.Text, false, refresh), false, connection.ServerAllowsToLowerMethod, null, out selected_item) == DialogResult.OK)
							{
								field_value = selected_item.UID.ToString();
								return ActionResult.Ok;
							}
							break;
						}
				}
				#endregion
				// Reached for header fields with no lookup, such as totals, dates and memo, and
				// for any dialog result other than OK.
				return ActionResult.NoValue;
			}
			catch (Exception ex)
			{
				// The exception goes to the log, and a short message with the method name goes to
				// the user. Returning Fail rather than NoValue lets the caller tell a failed
				// lookup from a cancelled one.
				context.LogException(LogLevel.Error, ex, false);
				context.LogUserErrorMessage("BrowseHeaderStaticFieldValue Ex: " + ex.Message);
				return ActionResult.Fail;
			}
		}

		/// <summary>
		/// Follows the same pattern as the header helper for line fields. Only Account,
		/// InventoryItem, Job and TaxCode have a search form. Description, Total, Date, Quantity,
		/// DiscountPercent, ReceivedQuantity and UnitPrice fall through to NoValue.
		/// </summary>
		protected static ActionResult BrowseLineItemStaticFieldValue(IContext context, ApiClient connection, string field_name, ref string field_value)
		{
			try
			{
				#region LineItemFields
				switch (field_name)
				{
					#region Lookup
					case LineFieldNames.Account:
						using (AccountSearch_Form form = new AccountSearch_Form())
						{
							Account selected_item = null;
							context.LogDebugMessage(LogLevel.Debug, "Displaying search form for account lookup");
							if (form.ShowDialog(context, null, context.OwnerWindow, "Search for Account", (query, refresh) => connection.GetAccounts(query.Text, false, refresh), false, connection.ServerAllowsToLowerMethod, null, out selected_item) == DialogResult.OK)
							{
								field_value = selected_item.UID.ToString();
								return ActionResult.Ok;
							}
						}
						break;

					case LineFieldNames.InventoryItem:
						// The selected inventory item is stored by UID, like the other line
						// lookups.
						using (ItemSearch_Form form = new ItemSearch_Form())
						{
							MYOB.AccountRight.SDK.Contracts.Version2.Inventory.Item selected_item = null;
							context.LogDebugMessage(LogLevel.Debug, "Displaying search form for inventory item lookup");
							if (form.ShowDialog(context, null, context.OwnerWindow, "Search for Inventory Item", (query, refresh) => connection.GetItems(query.Text, false, refresh), false, connection.ServerAllowsToLowerMethod, null, out selected_item) == DialogResult.OK)
							{
								field_value = selected_item.UID.ToString();
								return ActionResult.Ok;
							}
						}
						break;

					// The job lookup stores the job's UID, so the field holds an identifier rather
					// than a job name.
					case LineFieldNames.Job:
						using (JobSearch_Form form = new JobSearch_Form())
						{
							MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger.Job selected_item = null;
							context.LogDebugMessage(LogLevel.Debug, "Displaying search form for job lookup");
							if (form.ShowDialog(context, null, context.OwnerWindow, "Search for Job", (query, refresh) => connection.GetJobs(query.Text, false, refresh), false, connection.ServerAllowsToLowerMethod, null, out selected_item) == DialogResult.OK)
							{
								field_value = selected_item.UID.ToString();
								return ActionResult.Ok;
							}
						}
						break;

					case LineFieldNames.TaxCode:
						using (TaxCodeSearch_Form form = new TaxCodeSearch_Form())
						{
							TaxCode selected_item = null;
							context.LogDebugMessage(LogLevel.Debug, "Displaying search form for tax code lookup");
							if (form.ShowDialog(context, null, context.OwnerWindow, "Search for Tax Code", (query, refresh) => connection.GetTaxCodes(query.Text, false, refresh), false, connection.ServerAllowsToLowerMethod, null, out selected_item) == DialogResult.OK)
							{
								field_value = selected_item.UID.ToString();
								return ActionResult.Ok;
							}
						}
						break;
						#endregion
				}
				#endregion
				// A matched field whose dialog is cancelled ends here too, so NoValue covers both
				// "no lookup for this field" and "user chose nothing".
				return ActionResult.NoValue;
			}
			catch (Exception ex)
			{
				// Logged and reported the same way as in the header helper, with this method's
				// name in the user message.
				context.LogException(LogLevel.Error, ex, false);
				context.LogUserErrorMessage("BrowseLineItemStaticFieldValue Ex: " + ex.Message);
				return ActionResult.Fail;
			}
		}

		/// <summary>
		/// Payment fields have a single lookup, so a plain comparison replaces the switch. Date,
		/// Total and Memo return NoValue.
		/// </summary>
		protected static ActionResult BrowsePaymentStaticFieldValue(IContext context, ApiClient connection, string field_name, ref string field_value)
		{
			try
			{
				// Ordinary string equality, so a field named "account" in lower case does not open
				// the form.
				if (field_name == PaymentFieldNames.Account)
				{
					using (AccountSearch_Form form = new AccountSearch_Form())
					{
						Account selected_item = null;
						context.LogDebugMessage(LogLevel.Debug, "Displaying search form for account lookup");
						if (form.ShowDialog(context, null, context.OwnerWindow, "Search for Account", (query, refresh) => connection.GetAccounts(query.Text, false, refresh), false, connection.ServerAllowsToLowerMethod, null, out selected_item) == DialogResult.OK)
						{
							// The chosen account's UID is written back through the ref parameter
							// only on OK, matching the other helpers.
							field_value = selected_item.UID.ToString();
							return ActionResult.Ok;
						}
					}
				}

				return ActionResult.NoValue;
			}
			catch (Exception ex)
			{
				// A failure while searching or selecting an account ends here; the user sees the
				// exception message prefixed with this method's name.
				context.LogException(LogLevel.Error, ex, false);
				context.LogUserErrorMessage("BrowsePaymentStaticFieldValue Ex: " + ex.Message);
				return ActionResult.Fail;
			}
		}
	}
}
