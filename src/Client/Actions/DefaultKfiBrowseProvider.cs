/*
 * Implements a KFI field browse action that looks up records through the accounting API and writes
 * formatted display and hidden values back into the field. SettingDefinitions registers the
 * per-field options. GetFieldValues and ShowBrowseDialog each get an ApiClient, read those options
 * into a BrowseOptions value through LoadBrowseOptions, and hand off to
 * PerformFieldBrowseOrLookup. That method picks one of three paths: run the configured OData
 * primary query, list available items, or open a type-specific search form; the query path falls
 * back to the other two when it finds nothing. The chosen objects are rendered through {Property}
 * placeholder formats, sorted by display text and copied into the caller's lists. A new lookup
 * type needs a label in BROWSE_MODES and cases in LookupTypeFromBrowseMode, ShowSearchForm and
 * LookupItems.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PriraTor.Connectors.MyobAccountRight.Forms;
using PriraTor.Connectors.MyobAccountRight.Library;
using PriraTor.Connectors.MyobAccountRight.OData;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.MyobAccountRight.Client.Actions
{
    /// <summary>
    /// Keeps no state that changes between calls: only the connector and the option label arrays
    /// built once in the constructor; each call's settings travel in a BrowseOptions copy.
    /// </summary>
    [ActionDescriptor]
    class DefaultKfiBrowseProvider : IKfiBrowse
    {
        /// <summary>
        /// Kinds of record a field can browse. They are not stored in settings;
        /// LookupTypeFromBrowseMode maps each "Select ..." label to one, and the value then picks
        /// both the API call and the search form.
        /// </summary>
        enum LookupTypes
        {
            Activity,
            Account,
            Category,
            Currency,
            Customer,
            InventoryItem,
            Job,
            PurchaseBill,
            PurchaseOrder,
            SaleInvoice,
            SaleOrder,
            Employee,
            Supplier,
            TaxCode,
        }

        /// <summary>
        /// Controls how many primary-query hits are kept. The settings list offers and stores the
        /// Description texts, not the member names.
        /// </summary>
        enum PrimaryQueryResultTypes
        {
            [Description("First Item")]
            FirstItem,
            [Description("All Items")]
            AllItems,
        }

        /// <summary>
        /// Applied by ExecutePrimaryQuery when PrimaryQuery is empty or finds nothing, even after
        /// its refreshed retry.
        /// </summary>
        enum PrimaryQueryFallbackActions
        {
            [Description("Ignore")]
            Ignore,
            [Description("Show Available Items")]
            ShowAvailableItems,
            [Description("Show Search Form")]
            ShowSearchForm,
        }

        /// <summary>
        /// Consulted only when the field's first display value is non-empty. KeepExisting returns
        /// at once without touching the lists; ReplaceExisting reruns the full primary query path,
        /// including its fallback.
        /// </summary>
        enum ExistingValueActions
        {
            [Description("Keep Existing")]
            KeepExisting,
            [Description("Replace Existing")]
            ReplaceExisting,
            [Description("Show Available Items")]
            ShowAvailableItems,
            [Description("Show Search Form")]
            ShowSearchForm,
        }



        /// <summary>
        /// Snapshot of one field's settings for a single call, with placeholders already expanded
        /// in the two filter strings; as a struct it is passed to each helper by value.
        /// </summary>
        struct BrowseOptions
        {
            public LookupTypes LookupType { get; set; }
            public string PrimaryQuery { get; set; }
            public PrimaryQueryResultTypes ResultType { get; set; }
            public PrimaryQueryFallbackActions FallbackAction { get; set; }
            public ExistingValueActions ExistingValueAction { get; set; }
            public string AdditionalSearchFilter { get; set; }
            public bool DisplayAsList { get; set; }
            public string DisplayValueFormat { get; set; }
            public string HiddenValueFormat { get; set; }
            public bool UseCache { get; set; }
            public ISetting SearchFormPosition { get; set; }
        }

        /// <summary>
        /// Keys under which each setting is registered and read; SettingDefinitions and
        /// LoadBrowseOptions must use the same key for each option.
        /// </summary>
        const string BROWSE_MODE = "BrowseMode";
        const string PRIMARY_QUERY = "PrimaryQuery";
        const string PRIMARY_QUERY_RESULT_TYPE = "PrimaryQueryResultType";
        const string PRIMARY_QUERY_FALLBACK_ACTION = "PrimaryQueryFallbackAction";
        const string EXISTING_VALUE_ACTION = "ExistingValueAction";
        const string ADDITIONAL_SEARCH_FILTER = "AdditionalSearchFilter";
        const string DISPLAY_VALUE_FORMAT = "DisplayValueFormat";
        const string HIDDEN_VALUE_FORMAT = "HiddenValueFormat";
        const string DISPLAY_AS_LIST = "DisplayAsList";
        const string USE_CACHING = "UseCaching";
        const string SEARCH_FORM_POSITION = "SearchFormPosition";
        /// <summary>
        /// Browse mode labels. They serve as list options, as the switch keys in
        /// LookupTypeFromBrowseMode and, with "Select " removed, as search form titles.
        /// </summary>
        const string SELECT_ACCOUNT = "Select Account";
        const string SELECT_ACTIVITY = "Select Activity";
        const string SELECT_CATEGORY = "Select Category";
        const string SELECT_CURRENCY = "Select Currency";
        const string SELECT_CUSTOMER = "Select Customer";
        const string SELECT_EMPLOYEE = "Select Employee";
        const string SELECT_INVENTORY_ITEM = "Select Inventory Item";
        const string SELECT_JOB = "Select Job";
        const string SELECT_PURCHASE_BILL = "Select Purchase Bill";
        const string SELECT_PURCHASE_ORDER = "Select Purchase Order";
        const string SELECT_SALE_INVOICE = "Select Sale Invoice";
        const string SELECT_SALE_ORDER = "Select Sale Order";
        const string SELECT_SUPPLIER = "Select Supplier";
        const string SELECT_TAXCODE = "Select Tax Code";

        /// <summary>
        /// Order of the Browse Mode drop-down; Activity comes first even though SettingDefinitions
        /// makes SELECT_ACCOUNT the default.
        /// </summary>
        readonly string[] BROWSE_MODES = { SELECT_ACTIVITY, SELECT_ACCOUNT, SELECT_CATEGORY, SELECT_CURRENCY, SELECT_CUSTOMER, SELECT_EMPLOYEE, SELECT_INVENTORY_ITEM, SELECT_JOB, SELECT_PURCHASE_BILL, SELECT_PURCHASE_ORDER, SELECT_SALE_INVOICE, SELECT_SALE_ORDER, SELECT_SUPPLIER, SELECT_TAXCODE };
        /// <summary>
        /// Filled in the constructor from the matching enum's Description texts, in declaration
        /// order.
        /// </summary>
        readonly string[] PRIMARY_QUERY_RESULT_TYPES;
        readonly string[] PRIMARY_QUERY_FALLBACK_ACTIONS;
        readonly string[] EXISTING_VALUE_ACTIONS;

        /// <summary>
        /// Source of the ApiClient for each call through GetOrCreateClient.
        /// </summary>
        readonly Connector _connector;

        public DefaultKfiBrowseProvider(Connector connector)
        {
            _connector = connector;

            // For example, PrimaryQueryResultTypes yields "First Item" and "All Items". The
            // defaults in SettingDefinitions come from the same GetDescription call, so each
            // default is always among the options.
            PRIMARY_QUERY_RESULT_TYPES = Enum.GetValues(typeof(PrimaryQueryResultTypes)).Cast<PrimaryQueryResultTypes>().Select(i => i.GetDescription()).ToArray();
            PRIMARY_QUERY_FALLBACK_ACTIONS = Enum.GetValues(typeof(PrimaryQueryFallbackActions)).Cast<PrimaryQueryFallbackActions>().Select(i => i.GetDescription()).ToArray();
            EXISTING_VALUE_ACTIONS = Enum.GetValues(typeof(ExistingValueActions)).Cast<ExistingValueActions>().Select(i => i.GetDescription()).ToArray();
        }

        /// <summary>
        /// Registers every option a browse field exposes, with its default, and returns true
        /// unconditionally.
        /// </summary>
        public bool SettingDefinitions(IContext context, ISettings kfi_field_settings)
        {
            kfi_field_settings.AddListSetting(
                BROWSE_MODE,
                "Browse Mode",
                "Select the browse mode to use when F3 is pressed on this field",
                ConnectorEditModes.Any,
                SELECT_ACCOUNT,
                BROWSE_MODES
            );

            // The text may contain field placeholders such as <<F1>>. LoadBrowseOptions expands
            // them with context.ReplacePlaceholders at lookup time, not here.
            kfi_field_settings.AddTextSetting(
                PRIMARY_QUERY,
                "Primary Query",
                "Specify an ODATA filter string to be used to find an object of the specified lookup type. "
                + "The following query can be used to lookup a supplier by ABN where Field1 contains the ABN number: \"BuyingDetails/ABN eq '<<F1>>'\"."
            );

            kfi_field_settings.AddListSetting(
                PRIMARY_QUERY_RESULT_TYPE,
                "Query Result Type",
                "Select return type for search results",
                ConnectorEditModes.Any,
                PrimaryQueryResultTypes.FirstItem.GetDescription(),
                PRIMARY_QUERY_RESULT_TYPES
            );

            kfi_field_settings.AddListSetting(
                PRIMARY_QUERY_FALLBACK_ACTION,
                "Query Fallback Action",
                "Select fallback action to use when primary query returns no results",
                ConnectorEditModes.Any,
                PrimaryQueryFallbackActions.Ignore.GetDescription(),
                PRIMARY_QUERY_FALLBACK_ACTIONS
            );

            kfi_field_settings.AddListSetting(
                EXISTING_VALUE_ACTION,
                "Existing Value Action",
                "Select action to use when field already has a value",
                ConnectorEditModes.Any,
                ExistingValueActions.KeepExisting.GetDescription(),
                EXISTING_VALUE_ACTIONS
            );

            // Defaults to unchecked, so multiple results go to the search form unless this is set;
            // GetKfiFieldType also reads it to choose the field type.
            kfi_field_settings.AddCheckBoxSetting(
                DISPLAY_AS_LIST,
                "Display As List",
                "Check this option to display search results in a drop down list, or leave unchecked to display in search form (default)",
                "true",
                "false",
                false
            );

            // May end with "&$orderby=..."; AppendFilterToQueryBuilder splits that part off into
            // the query's order-by clause.
            kfi_field_settings.AddTextSetting(
                ADDITIONAL_SEARCH_FILTER,
                "Additional Search Filter",
                "Specify an additional filter to apply on top of the search form. The filter must be expressed in ODATA format (For example, \"startswith(DisplayID,'2-')\")"
            );

            // LookupBrowseOptions-side note: LoadBrowseOptions reads the stored value as it is and
            // substitutes no default for an empty one.
            kfi_field_settings.AddTextSetting(
                DISPLAY_VALUE_FORMAT,
                "Display Value Format",
                "Specify the format to use for the display value returned from the selected item (ie. \"AccNo:{Number}\")",
                placeholder_text: "{Name}"
            );

            // Leaving this empty has two effects: FieldReturnsHiddenData reports false, and
            // PerformFieldBrowseOrLookup leaves hidden_values untouched.
            kfi_field_settings.AddTextSetting(
                HIDDEN_VALUE_FORMAT,
                "Output Value Format",
                "Specify the format to use for the output value returned from the selected item (ie. \"{UID}\")",
                placeholder_text: "{UID}"
            );

            // Defaults to checked; the flag is passed to every ApiClient Get call and to the
            // search form.
            kfi_field_settings.AddCheckBoxSetting(
                USE_CACHING,
                "Use Caching",
                "Check this to cache data from the server to limit the number of API transactions",
                "true",
                "false",
                true
            );

            // Kept hidden from the settings editor. LoadBrowseOptions passes the ISetting object
            // itself to the search form, not its value.
            kfi_field_settings.AddTextSetting(SEARCH_FORM_POSITION, "Search Form Position");
            kfi_field_settings[SEARCH_FORM_POSITION].Visible = false;

            return true;
        }

        public ActionResult FieldReturnsHiddenData(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out bool returns_hidden_data)
        {
            // Uses the same test PerformFieldBrowseOrLookup applies before it writes
            // hidden_values, so the two agree.
            returns_hidden_data = !string.IsNullOrEmpty(kfi_field_settings[HIDDEN_VALUE_FORMAT].Value);

            return ActionResult.Success;
        }

        public ActionResult GetKfiFieldType(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out KfiFieldTypes field_type)
        {
            // SC-43542 For Browse With Display As List Is true, need to change field type to DropDown for this field, else it will consider as Default Empty Field and KFI Export will not work
            field_type = kfi_field_settings[DISPLAY_AS_LIST].Checked ? KfiFieldTypes.DropDown : KfiFieldTypes.Generic;

            return ActionResult.Success;
        }

        /// <summary>
        /// Runs exactly the same steps as ShowBrowseDialog. Whether a form appears depends on the
        /// loaded options and the field's current value, not on which entry point ran. A client
        /// failure returns Error before any setting is read.
        /// </summary>
        public ActionResult GetFieldValues(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values, List<string> hidden_values)
        {
            try
            {
                if (!_connector.GetOrCreateClient(context, connection_settings, out ApiClient connection))
                {
                    return ActionResult.Error;
                }

                var browse_options = LoadBrowseOptions(context, kfi_field_settings);

                return PerformFieldBrowseOrLookup(context, connection, browse_options, display_values, hidden_values);
            }
            catch (Exception ex)
            {
                // Any exception ends here as Error, including the one LookupTypeFromBrowseMode
                // throws for an unknown browse mode while options load.
                context.LogException(LogLevel.Error, ex, false);
                context.LogUserErrorMessage($"GetFieldValues Ex: {ex.Message}");
                return ActionResult.Error;
            }
        }

        /// <summary>
        /// Same flow as GetFieldValues; only the log prefix differs.
        /// </summary>
        public ActionResult ShowBrowseDialog(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values, List<string> hidden_values)
        {
            try
            {
                if (!_connector.GetOrCreateClient(context, connection_settings, out ApiClient connection))
                {
                    return ActionResult.Error;
                }

                var browse_options = LoadBrowseOptions(context, kfi_field_settings);

                return PerformFieldBrowseOrLookup(context, connection, browse_options, display_values, hidden_values);
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex, false);
                context.LogUserErrorMessage($"ShowBrowseDialog Ex: {ex.Message}");
                return ActionResult.Error;
            }
        }

        /// <summary>
        /// Reads every setting for one call. The three enum settings hold Description texts, so
        /// EnumUtil.GetValue is relied on to map those texts back. An unrecognised browse mode
        /// throws from LookupTypeFromBrowseMode instead.
        /// </summary>
        static BrowseOptions LoadBrowseOptions(IContext context, ISettings kfi_field_settings)
        {
            return new BrowseOptions
            {
                LookupType = LookupTypeFromBrowseMode(kfi_field_settings[BROWSE_MODE].Value),
                PrimaryQuery = context.ReplacePlaceholders(kfi_field_settings[PRIMARY_QUERY].Value),
                ResultType = EnumUtil.GetValue<PrimaryQueryResultTypes>(kfi_field_settings[PRIMARY_QUERY_RESULT_TYPE].Value),
                FallbackAction = EnumUtil.GetValue<PrimaryQueryFallbackActions>(kfi_field_settings[PRIMARY_QUERY_FALLBACK_ACTION].Value),
                ExistingValueAction = EnumUtil.GetValue<ExistingValueActions>(kfi_field_settings[EXISTING_VALUE_ACTION].Value),
                AdditionalSearchFilter = context.ReplacePlaceholders(kfi_field_settings[ADDITIONAL_SEARCH_FILTER].Value),
                DisplayValueFormat = kfi_field_settings[DISPLAY_VALUE_FORMAT].Value,
                HiddenValueFormat = kfi_field_settings[HIDDEN_VALUE_FORMAT].Value,
                DisplayAsList = kfi_field_settings[DISPLAY_AS_LIST].Checked,
                UseCache = kfi_field_settings[USE_CACHING].Checked,
                SearchFormPosition = kfi_field_settings[SEARCH_FORM_POSITION],
            };
        }

        /// <summary>
        /// Decides which path runs and turns its objects into strings. Example: with an existing
        /// display value and ShowSearchForm, the form opens with no initial results. With no
        /// existing value the primary query runs, whatever ExistingValueAction says.
        /// </summary>
        static ActionResult PerformFieldBrowseOrLookup(IContext context, ApiClient connection, BrowseOptions browse_options, List<string> display_values, List<string> hidden_values)
        {
            IEnumerable<object> values = null;

            // Stays Cancel if ExistingValueAction holds a value the switch does not list, and the
            // lists are then left as they are.
            var result = ActionResult.Cancel;
            // Only the first display value is checked; an empty list or an empty first entry
            // counts as no existing value.
            if (!string.IsNullOrEmpty(display_values.FirstOrDefault()))
            {
                switch (browse_options.ExistingValueAction)
                {
                    case ExistingValueActions.KeepExisting:
                        return ActionResult.Success;

                    case ExistingValueActions.ReplaceExisting:
                        result = ExecutePrimaryQuery(context, connection, browse_options, out values);
                        break;

                    case ExistingValueActions.ShowAvailableItems:
                        result = ShowAvailableItems(context, connection, browse_options, out values);
                        break;

                    case ExistingValueActions.ShowSearchForm:
                        result = ShowSearchForm(context, connection, browse_options, null, out values);
                        break;
                }
            }
            else
            {
                result = ExecutePrimaryQuery(context, connection, browse_options, out values);
            }

            // Only a Success writes back; Cancel and Error keep the caller's lists. values is null
            // after the Ignore fallback, which is why it passes through NonNull before formatting.
            if (result == ActionResult.Success)
            {
                // Each object is formatted once per format, then sorted by display text with the
                // default string comparer. For example, display values "Rent" and "Bank" come back
                // as "Bank", "Rent", and their hidden values move with them, so both lists stay
                // index-aligned.
                var formatted_values = values.NonNull().Select(i => new
                {
                    DisplayValue = ReplaceValueFormatPlaceholders(context, browse_options.DisplayValueFormat, i),
                    HiddenValue = ReplaceValueFormatPlaceholders(context, browse_options.HiddenValueFormat, i),
                }).OrderBy(formatted_value => formatted_value.DisplayValue).ToList();

                display_values.Clear();
                display_values.AddRange(formatted_values.Select(i => i.DisplayValue));

                // Without an output format, hidden_values keeps whatever the caller passed in.
                if (!string.IsNullOrEmpty(browse_options.HiddenValueFormat))
                {
                    hidden_values.Clear();
                    hidden_values.AddRange(formatted_values.Select(i => i.HiddenValue));
                }
            }

            return result;
        }

        /// <summary>
        /// Runs the primary query and applies ResultType, or the fallback when nothing is found. An
        /// empty PrimaryQuery skips the API entirely and goes straight to the fallback.
        /// </summary>
        static ActionResult ExecutePrimaryQuery(IContext context, ApiClient connection, BrowseOptions browse_options, out IEnumerable<object> selected_items)
        {
            selected_items = null;

            try
            {
                IEnumerable<object> found_items = null;
                if (!string.IsNullOrEmpty(browse_options.PrimaryQuery))
                {
                    var query = new ODataQueryBuilder();
                    query.Filter.Write(browse_options.PrimaryQuery);

                    var fetch_all_pages = false;
                    // Paging is requested only for AllItems, and only when the built query does
                    // not already carry its own $top; FirstItem never sets fetch_all_pages.
                    if (browse_options.ResultType == PrimaryQueryResultTypes.AllItems && query.ToString().IndexOf("$top=", StringComparison.InvariantCulture) == -1)
                    {
                        fetch_all_pages = true;
                    }

                    context.LogDebugMessage(LogLevel.Trace, "Executing primary query");

                    found_items = LookupItems(context, connection, browse_options, query.Text, false, fetch_all_pages);
                    // A miss is retried once with force_refresh set, so an empty first answer gets
                    // a second lookup before the fallback applies.
                    if (!found_items.NonNull().Any())
                    {
                        found_items = LookupItems(context, connection, browse_options, query.Text, true, fetch_all_pages);
                    }
                }

                if (found_items.NonNull().Any())
                {
                    switch (browse_options.ResultType)
                    {
                        case PrimaryQueryResultTypes.FirstItem:
                            context.LogDebugMessage(LogLevel.Trace, "Returning first item");
                            // Takes the first item in the order the API call returned them;
                            // sorting by display text happens later.
                            selected_items = found_items.Take(1);
                            return ActionResult.Success;

                        case PrimaryQueryResultTypes.AllItems:
                        default:
                            context.LogDebugMessage(LogLevel.Trace, "Returning all items");
                            // With several hits and no drop-down list, the user picks one in the
                            // search form, pre-filled with the hits; a single hit, or list mode,
                            // returns directly. Example: three suppliers match one ABN and
                            // DisplayAsList is off, so the form opens with those three.
                            if (!browse_options.DisplayAsList && found_items.Count() > 1)
                            {
                                return ShowSearchForm(context, connection, browse_options, found_items, out selected_items);
                            }

                            selected_items = found_items;
                            return ActionResult.Success;
                    }
                }

                // Reached on an empty query or on no hits. Ignore returns Success with
                // selected_items still null.
                switch (browse_options.FallbackAction)
                {
                    case PrimaryQueryFallbackActions.ShowAvailableItems:
                        return ShowAvailableItems(context, connection, browse_options, out selected_items);

                    case PrimaryQueryFallbackActions.ShowSearchForm:
                        return ShowSearchForm(context, connection, browse_options, null, out selected_items);

                    case PrimaryQueryFallbackActions.Ignore:
                    default:
                        context.LogDebugMessage(LogLevel.Trace, "No items to return");
                        return ActionResult.Success;
                }
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex, false);
                context.LogUserErrorMessage($"ExecutePrimaryQuery Ex: {ex.Message}");
                return ActionResult.Error;
            }
        }

        /// <summary>
        /// Lists items matching only AdditionalSearchFilter (no filter at all if it is empty), with
        /// no refresh and no paging. In list mode those items are returned as they are; otherwise
        /// they pre-fill the search form and only the user's pick is returned.
        /// </summary>
        static ActionResult ShowAvailableItems(IContext context, ApiClient connection, BrowseOptions browse_options, out IEnumerable<object> selected_items)
        {
            selected_items = null;

            try
            {
                var query = new ODataQueryBuilder();
                AppendFilterToQueryBuilder(context, query, browse_options.AdditionalSearchFilter);

                context.LogDebugMessage(LogLevel.Trace, "Searching for available items");
                var found_items = LookupItems(context, connection, browse_options, query.Text, false, false);
                if (browse_options.DisplayAsList)
                {
                    context.LogDebugMessage(LogLevel.Trace, "Returning results as list");

                    selected_items = found_items;
                    return ActionResult.Success;
                }

                return ShowSearchForm(context, connection, browse_options, found_items, out selected_items);
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex, false);
                context.LogUserErrorMessage($"ShowAvailableItems Ex: {ex.Message}");
                return ActionResult.Error;
            }
        }

        /// <summary>
        /// Opens the form for the lookup type and returns the single chosen object.
        /// initial_search_results is null on the ExistingValueAction and fallback paths, and the
        /// form is disposed when this method returns.
        /// </summary>
        static ActionResult ShowSearchForm(IContext context, ApiClient connection, BrowseOptions browse_options, IEnumerable<object> initial_search_results, out IEnumerable<object> selected_items)
        {
            selected_items = null;

            try
            {
                BaseSearch_Form search_form;
                string search_form_title;

                switch (browse_options.LookupType)
                {
                    case LookupTypes.Activity:
                        search_form = new ActivitySearch_Form();
                        // The title drops the "Select " prefix; for example, "Select Activity"
                        // becomes "Search for Activity".
                        search_form_title = $"Search for {SELECT_ACTIVITY.Replace("Select ", "")}";
                        break;

                    case LookupTypes.Account:
                        search_form = new AccountSearch_Form();
                        search_form_title = $"Search for {SELECT_ACCOUNT.Replace("Select ", "")}";
                        break;

                    case LookupTypes.Category:
                        search_form = new CategorySearch_Form();
                        search_form_title = $"Search for {SELECT_CATEGORY.Replace("Select ", "")}";
                        break;

                    case LookupTypes.Currency:
                        search_form = new CurrencySearch_Form();
                        search_form_title = $"Search for {SELECT_CURRENCY.Replace("Select ", "")}";
                        break;

                    // Customers and employees share ContactSearch_Form; only the title and, in
                    // LookupItems, the API call differ.
                    case LookupTypes.Customer:
                        search_form = new ContactSearch_Form();
                        search_form_title = $"Search for {SELECT_CUSTOMER.Replace("Select ", "")}";
                        break;

                    case LookupTypes.Employee:
                        search_form = new ContactSearch_Form();
                        search_form_title = $"Search for {SELECT_EMPLOYEE.Replace("Select ", "")}";
                        break;

                    case LookupTypes.InventoryItem:
                        search_form = new ItemSearch_Form();
                        search_form_title = $"Search for {SELECT_INVENTORY_ITEM.Replace("Select ", "")}";
                        break;

                    case LookupTypes.Job:
                        search_form = new JobSearch_Form();
                        search_form_title = $"Search for {SELECT_JOB.Replace("Select ", "")}";
                        break;

                    case LookupTypes.PurchaseBill:
                        search_form = new PurchaseBillSearch_Form();
                        search_form_title = $"Search for {SELECT_PURCHASE_BILL.Replace("Select ", "")}";
                        break;

                    case LookupTypes.PurchaseOrder:
                        search_form = new PurchaseOrderSearch_Form();
                        search_form_title = $"Search for {SELECT_PURCHASE_ORDER.Replace("Select ", "")}";
                        break;

                    case LookupTypes.SaleInvoice:
                        search_form = new SaleInvoiceSearch_Form();
                        search_form_title = $"Search for {SELECT_SALE_INVOICE.Replace("Select ", "")}";
                        break;

                    case LookupTypes.SaleOrder:
                        search_form = new SaleOrderSearch_Form();
                        search_form_title = $"Search for {SELECT_SALE_ORDER.Replace("Select ", "")}";
                        break;

                    case LookupTypes.Supplier:
                        search_form = new SupplierSearch_Form();
                        search_form_title = $"Search for {SELECT_SUPPLIER.Replace("Select ", "")}";
                        break;

                    case LookupTypes.TaxCode:
                        search_form = new TaxCodeSearch_Form();
                        search_form_title = $"Search for {SELECT_TAXCODE.Replace("Select ", "")}";
                        break;

                    default:
                        // Not reachable for values produced by LookupTypeFromBrowseMode; the catch
                        // below turns it into Error.
                        throw new ArgumentException($"Invalid lookup type '{browse_options.LookupType}'");
                }

                using (search_form)
                {
                    // The form calls this for each search. It adds AdditionalSearchFilter to
                    // whatever the form built and passes on the form's force_refresh, so the extra
                    // filter applies to every search, not just the first.
                    BaseSearch_Form.SearchDelegate search_method = (query_builder, force_refresh) =>
                    {
                        AppendFilterToQueryBuilder(context, query_builder, browse_options.AdditionalSearchFilter);

                        return LookupItems(context, connection, browse_options, query_builder.Text, force_refresh, false);
                    };

                    context.LogDebugMessage(LogLevel.Trace, $"Showing {search_form.GetType().Name}");

                    // Any result other than OK, such as closing the form, yields Cancel, and the
                    // caller keeps its lists.
                    if (search_form.ShowDialog(context, browse_options.SearchFormPosition, context.OwnerWindow, search_form_title, search_method, browse_options.UseCache, connection.ServerAllowsToLowerMethod, initial_search_results, out object selected_item) == DialogResult.OK)
                    {
                        selected_items = new[] {selected_item};
                        return ActionResult.Success;
                    }

                    // No selection
                    return ActionResult.Cancel;
                }
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex, false);
                context.LogUserErrorMessage($"ShowSearchForm Ex: {ex.Message}");
                return ActionResult.Error;
            }
        }

        /// <summary>
        /// Splits an optional trailing order-by clause off the filter and ANDs the rest in as a
        /// parenthesised group. Example: a builder holding filter A and search_filter
        /// "startswith(DisplayID,'2-')&amp;$orderby=Name" gives order-by "Name" and a filter of A,
        /// And, then a group holding startswith(DisplayID,'2-').
        /// </summary>
        static void AppendFilterToQueryBuilder(IContext context, ODataQueryBuilder query_builder, string search_filter)
        {
            const string ORDER_BY_DELIMITER = "&$orderby=";
            // A null filter gives -1 through the null-conditional, so null and empty both skip
            // every step below. The delimiter match ignores case.
            var order_by_index = search_filter?.IndexOf(ORDER_BY_DELIMITER, StringComparison.CurrentCultureIgnoreCase) ?? -1;
            if (order_by_index > -1)
            {
                var order_by_value = search_filter.Substring(order_by_index + ORDER_BY_DELIMITER.Length);
                query_builder.OrderBy(order_by_value);

                search_filter = search_filter.Substring(0, order_by_index);
            }

            if (!string.IsNullOrEmpty(search_filter))
            {
                context.LogDebugMessage(LogLevel.Trace, $"Appending search filter: {search_filter}");

                // The And is written only when the builder already holds a filter, such as one
                // built by the search form; on an empty builder the group stands alone.
                if (!string.IsNullOrEmpty(query_builder.Filter.Text))
                {
                    query_builder.Filter.WriteLogicalOperator(LogicalOperators.And);
                }
                query_builder.Filter.WriteStartGroup();
                query_builder.Filter.Write(search_filter);
                query_builder.Filter.WriteEndGroup();
            }
        }

        /// <summary>
        /// Single dispatch from lookup type to ApiClient call. Every caller passes the same
        /// UseCache: the primary query passes force_refresh false then true, ShowAvailableItems
        /// passes false and false, and the search form supplies its own force_refresh with no
        /// paging.
        /// </summary>
        static IEnumerable<object> LookupItems(IContext context, ApiClient connection, BrowseOptions browse_options, string odata_query, bool force_refresh, bool fetch_all_pages)
        {
            context.LogDebugMessage(LogLevel.Trace, $"Executing query: {odata_query}");

            IEnumerable<object> items;
            switch (browse_options.LookupType)
            {
                case LookupTypes.Activity:
                    items = connection.GetActivities(odata_query, browse_options.UseCache, force_refresh, fetch_all_pages);
                    break;

                case LookupTypes.Account:
                    items = connection.GetAccounts(odata_query, browse_options.UseCache, force_refresh, fetch_all_pages);
                    break;

                case LookupTypes.Category:
                    items = connection.GetCategories(odata_query, browse_options.UseCache, force_refresh, fetch_all_pages);
                    break;

                case LookupTypes.Currency:
                    items = connection.GetCurrencies(odata_query, browse_options.UseCache, force_refresh, fetch_all_pages);
                    break;

                case LookupTypes.Customer:
                    items = connection.GetCustomers(odata_query, browse_options.UseCache, force_refresh, fetch_all_pages);
                    break;

                case LookupTypes.Employee:
                    items = connection.GetEmployees(odata_query, browse_options.UseCache, force_refresh, fetch_all_pages);
                    break;

                case LookupTypes.InventoryItem:
                    items = connection.GetItems(odata_query, browse_options.UseCache, force_refresh, fetch_all_pages);
                    break;

                case LookupTypes.Job:
                    items = connection.GetJobs(odata_query, browse_options.UseCache, force_refresh, fetch_all_pages);
                    break;

                case LookupTypes.PurchaseBill:
                    items = connection.GetPurchaseBills(odata_query, browse_options.UseCache, force_refresh, fetch_all_pages);
                    break;

                case LookupTypes.PurchaseOrder:
                    items = connection.GetPurchaseOrders(odata_query, browse_options.UseCache, force_refresh, fetch_all_pages);
                    break;

                case LookupTypes.SaleInvoice:
                    items = connection.GetSaleInvoices(odata_query, browse_options.UseCache, force_refresh, fetch_all_pages);
                    break;

                case LookupTypes.SaleOrder:
                    items = connection.GetSaleOrders(odata_query, browse_options.UseCache, force_refresh, fetch_all_pages);
                    break;

                case LookupTypes.Supplier:
                    items = connection.GetSuppliers(odata_query, browse_options.UseCache, force_refresh, fetch_all_pages);
                    break;

                case LookupTypes.TaxCode:
                    items = connection.GetTaxCodes(odata_query, browse_options.UseCache, force_refresh, fetch_all_pages);
                    break;

                default:
                    throw new ArgumentException($"Invalid lookup type '{browse_options.LookupType}'");
            }

            // items can be null here, hence NonNull; counting enumerates the result once before
            // the caller does.
            context.LogDebugMessage(LogLevel.Trace, $"Search returned {items.NonNull().Count()} result(s)");

            return items;
        }

        /// <summary>
        /// Exact, case-sensitive match on the labels in BROWSE_MODES. Null, empty or any other text
        /// throws, which the entry points report as Error.
        /// </summary>
        static LookupTypes LookupTypeFromBrowseMode(string browse_mode)
        {
            switch (browse_mode)
            {
                case SELECT_ACTIVITY:
                    return LookupTypes.Activity;

                case SELECT_ACCOUNT:
                    return LookupTypes.Account;

                case SELECT_CATEGORY:
                    return LookupTypes.Category;

                case SELECT_CURRENCY:
                    return LookupTypes.Currency;

                case SELECT_CUSTOMER:
                    return LookupTypes.Customer;

                case SELECT_EMPLOYEE:
                    return LookupTypes.Employee;

                case SELECT_INVENTORY_ITEM:
                    return LookupTypes.InventoryItem;

                case SELECT_JOB:
                    return LookupTypes.Job;

                case SELECT_PURCHASE_BILL:
                    return LookupTypes.PurchaseBill;

                case SELECT_PURCHASE_ORDER:
                    return LookupTypes.PurchaseOrder;

                case SELECT_SALE_INVOICE:
                    return LookupTypes.SaleInvoice;

                case SELECT_SALE_ORDER:
                    return LookupTypes.SaleOrder;

                case SELECT_SUPPLIER:
                    return LookupTypes.Supplier;

                case SELECT_TAXCODE:
                    return LookupTypes.TaxCode;

                default:
                    throw new ArgumentException($"Invalid browse mode '{browse_mode}'");
            }
        }

        /// <summary>
        /// Replaces each {name} in the format with that property of the object. Example: format
        /// "AccNo:{Number}" on an account whose Number is 1-1100 yields "AccNo:1-1100". Text
        /// outside braces is kept, braces cannot nest because the group stops at the first }, and a
        /// null format goes through NonNull.
        /// </summary>
        static string ReplaceValueFormatPlaceholders(IContext context, string value_format, object query_object)
        {
            string EvaluateFormatPlaceholder(Match match)
            {
                return GetObjectPropertyValueString(context, query_object, match.Groups[1].Value);
            }

            return Regex.Replace(value_format.NonNull(), @"\{([^\}]+)\}", EvaluateFormatPlaceholder, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// '/' is passed as the separator for a property path in property_name. A failed lookup is
        /// logged and yields null for that placeholder rather than aborting the whole format.
        /// </summary>
        static string GetObjectPropertyValueString(IContext context, object input_object, string property_name)
        {
            object value = null;
            try
            {
                value = CommonFunctions.GetPropertyValue(input_object, property_name, '/');
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex, false);
            }

            if (value == null)
            {
                return null;
            }

            return value.ToString();
        }
    }
}
