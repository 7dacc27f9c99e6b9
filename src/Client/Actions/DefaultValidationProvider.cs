/*
 * Checks whether a record exists in the connected accounting data by running a user-configured
 * OData filter against one of thirteen record kinds, and turns that into a pass or fail according
 * to the chosen mode. SettingDefinitions registers four settings whose keys ValidateValues later
 * reads back, so the two must stay in step. ValidateValues gets an API client from the connector,
 * maps the stored lookup text to a LookupTypes value and fills placeholders in the filter. It then
 * hands the built query to LookupItems, which dispatches to the matching ApiClient getter, and
 * combines whether anything came back with the validation mode to set is_valid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using PriraTor.Connectors.MyobAccountRight.Library;
using PriraTor.Connectors.MyobAccountRight.OData;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.MyobAccountRight.Client.Actions
{
    [ActionDescriptor("", "")]
    internal class DefaultValidationProvider : IValidation
    {
        /// <summary>
        /// Setting keys used both when the settings are registered and when ValidateValues reads
        /// them through the indexer, so each must match exactly in both places.
        /// </summary>
        private const string LOOKUP_MODE = "LookupMode";
        private const string LOOKUP_QUERY = "LookupQuery";
        private const string VALIDATION_MODE = "ValidationMode";
        private const string USE_CACHING = "UseCaching";

        /// <summary>
        /// Display text offered in the Lookup Type list and stored as that setting's value;
        /// LookupTypeFromName switches on these exact strings to pick the record kind.
        /// </summary>
        private const string SELECT_ACCOUNT = "Select Account";
        private const string SELECT_ACTIVITY = "Select Activity";
        private const string SELECT_CATEGORY = "Select Category";
        private const string SELECT_CUSTOMER = "Select Customer";
        private const string SELECT_EMPLOYEE = "Select Employee";
        private const string SELECT_INVENTORY_ITEM = "Select Inventory Item";
        private const string SELECT_JOB = "Select Job";
        private const string SELECT_PURCHASE_BILL = "Select Purchase Bill";
        private const string SELECT_PURCHASE_ORDER = "Select Purchase Order";
        private const string SELECT_SALE_INVOICE = "Select Sale Invoice";
        private const string SELECT_SALE_ORDER = "Select Sale Order";
        private const string SELECT_SUPPLIER = "Select Supplier";
        private const string SELECT_TAXCODE = "Select Tax Code";

        /// <summary>
        /// Record kinds the lookup can query; LookupItems has one case per member.
        /// </summary>
        private enum LookupTypes
        {
            Activity,
            Account,
            Category,
            Customer,
            Employee,
            InventoryItem,
            Job,
            PurchaseBill,
            PurchaseOrder,
            SaleInvoice,
            SaleOrder,
            Supplier,
            TaxCode
        }

        /// <summary>
        /// The Description attributes supply the text shown in and stored by the Validation Mode
        /// list, so editing one changes which stored values ValidateValues maps back to a mode.
        /// </summary>
        private enum ValidationModes
        {
            [Description("Success When Exists")]
            SuccessWhenExists,
            [Description("Fail When Exists")]
            FailWhenExists,
        }

        /// <summary>
        /// The order here is the order shown in the Lookup Type list, and each entry also needs a
        /// matching case in LookupTypeFromName.
        /// </summary>
        private readonly string[] LOOKUP_MODES = new[]
            {
                SELECT_ACTIVITY,
                SELECT_ACCOUNT,
                SELECT_CATEGORY,
                SELECT_CUSTOMER,
                SELECT_EMPLOYEE,
                SELECT_INVENTORY_ITEM,
                SELECT_JOB,
                SELECT_PURCHASE_BILL,
                SELECT_PURCHASE_ORDER,
                SELECT_SALE_INVOICE,
                SELECT_SALE_ORDER,
                SELECT_SUPPLIER,
                SELECT_TAXCODE
            };

        /// <summary>
        /// Filled in the constructor from the ValidationModes descriptions in declaration order,
        /// giving "Success When Exists" then "Fail When Exists".
        /// </summary>
        private readonly string[] VALIDATION_MODES;

        private readonly Connector _connector;

        public DefaultValidationProvider(Connector connector)
        {
            _connector = connector;
            VALIDATION_MODES = Enum.GetValues(typeof(ValidationModes))
                .Cast<ValidationModes>()
                .Select(i => i.GetDescription())
                .ToArray();
        }

        public bool SettingDefinitions(IContext context, ISettings validation_settings)
        {
            // The default is Select Account, even though Select Activity is listed first.
            validation_settings.AddListSetting(
                LOOKUP_MODE, "Lookup Type",
                "Select the type of lookup to perform",
                ConnectorEditModes.Editable,
                SELECT_ACCOUNT,
                LOOKUP_MODES);

            // The text may hold placeholders such as <<F1>>, which ValidateValues replaces from
            // the context before the query runs.
            validation_settings.AddTextSetting(LOOKUP_QUERY, "Lookup Query",
                "Specify an ODATA filter string to be used to find an object of the specified lookup type. The following query can be used to lookup a supplier by ABN where Field1 contains the ABN number: \"BuyingDetails/ABN eq '<<F1>>'\".");

            validation_settings.AddListSetting(
                VALIDATION_MODE, "Validation Mode",
                "The validation mode to apply based on the lookup results",
                ConnectorEditModes.Editable,
                ValidationModes.SuccessWhenExists.GetDescription(),
                VALIDATION_MODES);

            // Stored as "true" or "false" and checked by default; ValidateValues passes the
            // Checked state to whichever ApiClient getter runs.
            validation_settings.AddCheckBoxSetting(USE_CACHING, "Use Caching", "Check this to cache data from the server to limit the number of API transactions", "true", "false", true);

            return true;
        }

        public ActionResult ValidateValues(
            IContext context,
            ISettings connection_settings,
            ISettings validation_settings,
            IEnumerable<string> values_to_validate,
            IList<string> validation_errors,
            out bool is_valid)
        {
            // Set first because the out parameter must be assigned on every return path, including
            // the early error returns and the catch block, so any error also reports invalid.
            is_valid = false;

            try
            {
                // When no client can be obtained the action returns Error without adding anything
                // to validation_errors.
                if (!_connector.GetOrCreateClient(context, connection_settings, out var connection))
                    return ActionResult.Error;

                var lookup_type = LookupTypeFromName(validation_settings[LOOKUP_MODE].Value);
                // Placeholders are filled before the blank check, so a query that becomes empty
                // after replacement is rejected as well.
                var lookup_query = context.ReplacePlaceholders(validation_settings[LOOKUP_QUERY].Value);
                var use_cache = validation_settings[USE_CACHING].Checked;
                // Converts the stored description text back to a ValidationModes value.
                var validation_mode = validation_settings[VALIDATION_MODE].Value.GetValue<ValidationModes>();

                if (string.IsNullOrEmpty(lookup_query))
                {
                    context.LogDebugMessage(LogLevel.Errors, "Validation lookup must not be blank");
                    validation_errors.Add("Validation lookup must not be blank");
                    return ActionResult.Error;
                }

                var query = new ODataQueryBuilder();
                // The whole user query becomes the filter clause, and query.Text is the string
                // passed on to LookupItems.
                query.Filter.Write(lookup_query);

                context.LogDebugMessage(LogLevel.Debug, "Executing validation lookup");

                var results = LookupItems(context, connection, lookup_type, query.Text, use_cache);

                // Fail When Exists inverts the test: zero results give is_valid true and one or
                // more give false. Success When Exists is the reverse, so two matching suppliers
                // give true.
                if (validation_mode == ValidationModes.FailWhenExists)
                    is_valid = !results.NonNull().Any();
                else
                    is_valid = results.NonNull().Any();

                // Success only means the lookup ran; whether the values passed is carried
                // separately in is_valid.
                return ActionResult.Success;
            }
            catch (Exception e)
            {
                // Any exception, including the ArgumentException raised for an unrecognised lookup
                // type, is logged and becomes Error with is_valid left false.
                context.LogException(LogLevel.ConnectorError, e);
                context.LogUserErrorMessage("ValidateValues Ex: " + e.Message);
                return ActionResult.Error;
            }
        }

        /// <summary>
        /// Runs the OData query through the ApiClient getter for the lookup type and returns that
        /// getter's results, logging the query text and the result count.
        /// </summary>
        private static IEnumerable<object> LookupItems(IContext context, ApiClient connection, LookupTypes lookup_type, string odata_query, bool use_cache)
        {
            context.LogDebugMessage(LogLevel.Debug, $"Executing query: {odata_query}");

            IEnumerable<object> results;

            // Every getter receives the same filter text and cache flag; the default case is
            // reached only by a value outside the declared LookupTypes members.
            switch (lookup_type)
            {
                case LookupTypes.Activity:
                    results = connection.GetActivities(odata_query, use_cache);
                    break;
                case LookupTypes.Account:
                    results = connection.GetAccounts(odata_query, use_cache);
                    break;
                case LookupTypes.Category:
                    results = connection.GetCategories(odata_query, use_cache);
                    break;
                case LookupTypes.Customer:
                    results = connection.GetCustomers(odata_query, use_cache);
                    break;
                case LookupTypes.Employee:
                    results = connection.GetEmployees(odata_query, use_cache);
                    break;
                case LookupTypes.InventoryItem:
                    results = connection.GetItems(odata_query, use_cache);
                    break;
                case LookupTypes.Job:
                    results = connection.GetJobs(odata_query, use_cache);
                    break;
                case LookupTypes.PurchaseBill:
                    results = connection.GetPurchaseBills(odata_query, use_cache);
                    break;
                case LookupTypes.PurchaseOrder:
                    results = connection.GetPurchaseOrders(odata_query, use_cache);
                    break;
                case LookupTypes.SaleInvoice:
                    results = connection.GetSaleInvoices(odata_query, use_cache);
                    break;
                case LookupTypes.SaleOrder:
                    results = connection.GetSaleOrders(odata_query, use_cache);
                    break;
                case LookupTypes.Supplier:
                    results = connection.GetSuppliers(odata_query, use_cache);
                    break;
                case LookupTypes.TaxCode:
                    results = connection.GetTaxCodes(odata_query, use_cache);
                    break;
                default:
                    throw new ArgumentException($"Invalid lookup type '{lookup_type}'");
            }

            // The count is for the log only; the caller tests the returned sequence itself.
            context.LogDebugMessage(LogLevel.Debug, $"Search returned {results.NonNull().Count()} result(s)");

            return results;
        }

        /// <summary>
        /// Maps the display text stored by the Lookup Type setting to a LookupTypes value. The
        /// match is exact and case-sensitive, so every entry in LOOKUP_MODES needs a case here or
        /// validation throws.
        /// </summary>
        private static LookupTypes LookupTypeFromName(string lookup_type_name)
        {
            switch (lookup_type_name)
            {
                case SELECT_ACTIVITY: return LookupTypes.Activity;
                case SELECT_ACCOUNT: return LookupTypes.Account;
                case SELECT_CATEGORY: return LookupTypes.Category;
                case SELECT_CUSTOMER: return LookupTypes.Customer;
                case SELECT_EMPLOYEE: return LookupTypes.Employee;
                case SELECT_INVENTORY_ITEM: return LookupTypes.InventoryItem;
                case SELECT_JOB: return LookupTypes.Job;
                case SELECT_PURCHASE_BILL: return LookupTypes.PurchaseBill;
                case SELECT_PURCHASE_ORDER: return LookupTypes.PurchaseOrder;
                case SELECT_SALE_INVOICE: return LookupTypes.SaleInvoice;
                case SELECT_SALE_ORDER: return LookupTypes.SaleOrder;
                case SELECT_SUPPLIER: return LookupTypes.Supplier;
                case SELECT_TAXCODE: return LookupTypes.TaxCode;
            }

            throw new ArgumentException($"Invalid validation lookup type '{lookup_type_name}'");
        }
    }
}
