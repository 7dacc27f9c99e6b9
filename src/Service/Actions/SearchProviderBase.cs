/*
 * Shares one search workflow among the entity-specific providers. SettingDefinitions declares the
 * filter, field and limit settings, and GetSearchTypesAsync reports one search type for the
 * requested realm. SearchNodesAsync gets a client and turns the query's filters and the additional
 * filter into OData filter text. It then applies Max Results as a top limit or asks for all pages,
 * and calls the subclass's SearchItems. Results become nodes by reading '/'-separated property
 * paths through reflection, with node types inferred from the entity's property types. Only the
 * connector and the search type name, both set at construction, are kept between calls.
 */
namespace PriraTor.Connectors.MyobAccountRight.Service.Actions
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using PriraTor.Connectors.MyobAccountRight.Library;
	using PriraTor.Connectors.MyobAccountRight.OData;
	using PriraTor.Connectors.Sdk.Common;
	using PriraTor.Connectors.Sdk.Core;
	using PriraTor.Connectors.Sdk.Extensions;
	using PriraTor.Connectors.Sdk.Service;
	using PriraTor.Connectors.Sdk.Service.Authorisation;
	using PriraTor.Connectors.Sdk.Service.Actions;
	using PriraTor.Connectors.Sdk.Service.Actions.Search;
	using MYOB.AccountRight.SDK.Contracts.Version2;

	/// <summary>
	/// Subclasses fix TEntity and supply SearchItems. Each result is cast to BaseEntity to read its
	/// UID, so a result of another type throws and the search reports BadUnexpectedError.
	/// </summary>
	internal abstract class SearchProviderBase<TEntity> : ISearch
	{
		/// <summary>
		/// SettingDefinitions declares these keys and SearchNodesAsync reads them back, so both
		/// must use the same strings.
		/// </summary>
		private const string ADDITIONAL_FILTER = "AdditionalFilter";
		private const string SEARCH_FIELDS = "SearchFields";
		private const string DISPLAY_FIELDS = "DisplayFields";
		private const string OUTPUT_FIELDS = "OutputColumnsFields";
		private const string MAX_RESULTS = "MaxResults";

		/// <summary>
		/// Gets the connector at runtime.
		/// </summary>
		/// <value>The connector at runtime.</value>
		private Connector Connector { get; }

		/// <summary>
		/// Gets the name of the search type.
		/// </summary>
		/// <value>The name of the search type.</value>
		private string SearchTypeName { get; }

		/// <summary>
		/// search_type_name appears in log messages and, with "s" appended, as the search type
		/// name, so "Sale Order" becomes "Sale Orders".
		/// </summary>
		public SearchProviderBase(Connector connector, string search_type_name)
		{
			Connector = connector;
			SearchTypeName = search_type_name;
		}

		/// <summary>
		/// Declares the search provider settings.
		/// </summary>
		/// <param name="context">[IN] - The context.</param>
		/// <param name="search_settings">[OUT] - This is the collection in which to return your search provider settings.</param>
		public bool SettingDefinitions(IContext context, ISettings search_settings)
		{
			search_settings.AddTextSetting(ADDITIONAL_FILTER, "Additional Filter", "Specify an additional filter to append to search queries. The filter must be expressed in ODATA format (For example, \"startswith(DisplayID,'2-')\")", TextBoxValidations.None, "");
			search_settings.AddTextSetting(SEARCH_FIELDS, "Search Fields", "Specify the fields that can be searched", TextBoxValidations.None, "Name");
			// Display and output fields are comma-separated property paths with "/" between
			// levels. The first display field becomes each node's Name and sort key, and output
			// fields only appear in node properties.
			search_settings.AddTextSetting(DISPLAY_FIELDS, "Display Fields", "Specify the fields to return for display", TextBoxValidations.None, "Name");
			search_settings.AddTextSetting(OUTPUT_FIELDS, "Output Fields", "Specify the fields to return for output (not shown)", TextBoxValidations.None, "UID");
			// A positive value caps the result count through an OData top; zero or less fetches
			// every page instead.
			search_settings.AddTextSetting(MAX_RESULTS, "Max Results", "Specify the maximum number of results that search can return", TextBoxValidations.RequiredInteger, "200");

			return true;
		}

		public async Task<GetSearchTypesResult> GetSearchTypesAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings search_settings, CancellationToken cancellation_token)
		{
			// If the realm cannot be resolved, the call fails with BadRequest and the connector's
			// message.
			if (!Connector.TryGetRealm(context, search_settings, out Realm realm_requested, out string message))
			{
				return new GetSearchTypesResult(StatusCodes.BadRequest, message);
			}

			return new GetSearchTypesResult(StatusCodes.Good, new SearchType[] { new SearchType(realm_requested.ToString(), SearchTypeName + "s") });
		}

		public async Task<SearchNodesResult> SearchNodesAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings search_settings, SearchQuery search_query, string parent_id, CancellationToken cancellation_token)
		{
			try
			{
				// Any status other than Success is passed back with the interactive flag, so the
				// caller can prompt for authorisation instead of searching.
				StatusCodes status_code = Connector.GetOrCreateClient(context, connection_settings, client_authorisation, out ApiClient connection, out bool interactive_authorisation_required, out string message);
				if (status_code != StatusCodes.Success)
				{
					return new SearchNodesResult(status_code, message) { InteractiveAuthorisationRequired = interactive_authorisation_required };
				}

				Type entity_type = typeof(TEntity);
				ODataQueryBuilder odata_builder = new ODataQueryBuilder();

				// The filters are handled as groups to ensure "and" vs "or" filtering is applied correctly.
				if (search_query.Filters.Count > 1)
				{
					odata_builder.Filter.WriteStartGroup();
				}

				for (int filter_index = 0; filter_index < search_query.Filters.Count; filter_index++)
				{
					SearchFilter search_filter = search_query.Filters[filter_index];

					// A logical operator goes before each filter after the first, so three filters
					// get two operators, all taken from the query's single Operator.
					if (filter_index > 0)
					{
						switch (search_query.Operator)
						{
							case Sdk.Service.Actions.Search.LogicalOperators.And:
								odata_builder.Filter.WriteLogicalOperator(OData.LogicalOperators.And);
								break;

							case Sdk.Service.Actions.Search.LogicalOperators.Or:
								odata_builder.Filter.WriteLogicalOperator(OData.LogicalOperators.Or);
								break;
						}
					}

					switch (search_filter.Operator)
					{
						case FilterOperators.Contains:
							odata_builder.Filter.WriteSubstringOf(search_filter.FieldId, search_filter.Value);
							break;

						case FilterOperators.StartsWith:
							odata_builder.Filter.WriteStartsWith(search_filter.FieldId, search_filter.Value);
							break;

						case FilterOperators.EndsWith:
							odata_builder.Filter.WriteEndsWith(search_filter.FieldId, search_filter.Value);
							break;

						case FilterOperators.Equals:
							// A value that does not parse as the property's type throws here, for
							// example "yes" for a bool field, and the search ends with
							// BadUnexpectedError.
							object parsed_value = ParseSearchFilterValue(entity_type, search_filter);
							odata_builder.Filter.WritePropertyComparison(search_filter.FieldId, OData.LogicalOperators.Equal, parsed_value);
							break;

						default:
							break;
					}
				}

				if (search_query.Filters.Count > 1)
				{
					// Closing the group keeps the user's filters together before the additional
					// filter is joined. Filters A or B plus additional filter X give (A or B) and
					// (X), not A or B and X.
					odata_builder.Filter.WriteEndGroup();
				}

				string additional_filter = search_settings[ADDITIONAL_FILTER].Value;
				if (!string.IsNullOrEmpty(additional_filter))
				{
					// "and" is written only after a filter, so a lone additional filter does not
					// start with an operator.
					if (!string.IsNullOrEmpty(odata_builder.Filter.Text))
					{
						odata_builder.Filter.WriteLogicalOperator(OData.LogicalOperators.And);
					}
					// Grouping keeps an "or" inside the additional filter from escaping the "and"
					// that joins it.
					odata_builder.Filter.WriteStartGroup();
					odata_builder.Filter.Write(additional_filter);
					odata_builder.Filter.WriteEndGroup();
				}

				int max_results = search_settings[MAX_RESULTS].ValueAsInt32(200);
				IEnumerable<TEntity> search_results;
				// With Max Results 50, the query gets a top of 50 and one page is fetched. With 0
				// or -1, no top is set and SearchItems is asked for all pages.
				if (max_results > 0)
				{
					odata_builder.Top(max_results);
					context.LogDebugMessage(LogLevel.All, $"Searching for {SearchTypeName}s: Filter={odata_builder.ToString()}");
					search_results = SearchItems(connection, odata_builder, false);
				}
				else
				{
					context.LogDebugMessage(LogLevel.All, $"Searching for {SearchTypeName}s (all pages): Filter={odata_builder.ToString()}");
					search_results = SearchItems(connection, odata_builder, true);
				}

				// Entries are split on commas without trimming, so "Name, UID" looks up " UID"
				// with its leading space.
				IEnumerable<NodeProperty> display_node_properties = search_settings[DISPLAY_FIELDS].Value.NonNull().Split(',').Select(property_name => NodePropertyFromPropertyName(entity_type, property_name));
				IEnumerable<NodeProperty> output_node_properties = search_settings[OUTPUT_FIELDS].Value.NonNull().Split(',').Select(property_name => NodePropertyFromPropertyName(entity_type, property_name));

				// Grouping by Id keeps the first occurrence, and display properties come first, so
				// display "Name" with output "UID,Name" yields [Name, UID]. This also stops
				// SearchNodeFromSearchResult from adding one key twice.
				List<NodeProperty> distinct_properties = display_node_properties
					.Concat(output_node_properties)
					.GroupBy(node_property => node_property.Id)
					.Select(group => group.First())
					.ToList();

				context.LogDebugMessage(LogLevel.All, $"Search returned {search_results.NonNull().Count()} result(s)");
				List<SearchNode> search_nodes = search_results.NonNull().Select(search_result => SearchNodeFromSearchResult(context, search_result, distinct_properties)).OrderBy(search_node => search_node.Name).ToList();
				// Only the display properties are returned as columns; output properties travel
				// inside each node's Properties.
				return new SearchNodesResult(StatusCodes.Good, display_node_properties, search_nodes);
			}
			catch (Exception ex)
			{
				context.LogException(LogLevel.Error, ex);
				return new SearchNodesResult(StatusCodes.BadUnexpectedError, $"SearchNodesAsync Ex: {ex.Message}");
			}
		}

		/// <summary>
		/// Implementations pass odata_builder.Text to the client. fetch_all_pages is true only when
		/// Max Results is zero or less.
		/// </summary>
		protected abstract IEnumerable<TEntity> SearchItems(ApiClient connection, ODataQueryBuilder odata_builder, bool fetch_all_pages);

		/// <summary>
		/// Id comes from the entity's UID and Name from the first entry of node_properties, which a
		/// comma split never leaves empty. Properties.Add would throw on a repeated Id.
		/// </summary>
		private static SearchNode SearchNodeFromSearchResult(IContext context, object search_result, IEnumerable<NodeProperty> node_properties)
		{
			SearchNode search_node = new SearchNode
			{
				Id = ((BaseEntity)search_result).UID.ToString(),
				Name = GetFormattedObjectPropertyValue(context, search_result, node_properties.First()),
				IsContainer = false,
				HasChildren = false,
				Properties = new Dictionary<string, string>()
			};

			foreach (NodeProperty node_property in node_properties)
			{
				string formatted_node_property_value = GetFormattedObjectPropertyValue(context, search_result, node_property);
				search_node.Properties.Add(node_property.Id, formatted_node_property_value);
			}

			return search_node;
		}

		/// <summary>
		/// Returns null for a null value, for a property type with no case, or after a logged
		/// exception, so one bad field does not fail the whole search.
		/// </summary>
		private static string GetFormattedObjectPropertyValue(IContext context, object input_object, NodeProperty property)
		{
			try
			{
				object property_value = CommonFunctions.GetPropertyValue(input_object, property.Id, new char[] { '/' });
				if (property_value != null)
				{
					switch (property.Type)
					{
						case NodePropertyTypes.Boolean:
							return Convert.ToBoolean(property_value) ? "true" : "false";

						case NodePropertyTypes.Date:
							return Convert.ToDateTime(property_value).ToString("yyyy-MM-dd");

						case NodePropertyTypes.DateTime:
							return Convert.ToDateTime(property_value).ToString("yyyy-MM-ddTHH:mm:ss");

						case NodePropertyTypes.Float:
						case NodePropertyTypes.String:
							return Convert.ToString(property_value);
					}
				}
			}
			catch (Exception ex)
			{
				context.LogException(LogLevel.Error, ex);
			}

			return null;
		}

		/// <summary>
		/// Types are matched exactly, so nullable properties such as bool? are not converted and
		/// the raw string is compared. Unlisted types also fall through to the string.
		/// </summary>
		private static object ParseSearchFilterValue(Type entity_type, SearchFilter search_filter)
		{
			Type property_type = CommonFunctions.GetPropertyType(entity_type, search_filter.FieldId, new char[] { '/' });

			if (property_type == typeof(bool))
				return bool.Parse(search_filter.Value);
			else if (property_type == typeof(DateTime))
				return DateTime.Parse(search_filter.Value);
			else if (property_type == typeof(decimal))
				return decimal.Parse(search_filter.Value);
			else if (property_type == typeof(double))
				return double.Parse(search_filter.Value);
			else if (property_type == typeof(int))
				return int.Parse(search_filter.Value);
			else if (property_type == typeof(long))
				return long.Parse(search_filter.Value);
			else if (property_type == typeof(Guid))
				return Guid.Parse(search_filter.Value);

			return search_filter.Value;
		}

		/// <summary>
		/// All numeric types map to Float and DateTime to DateTime. Nullable and other types become
		/// String, so their values are formatted with Convert.ToString.
		/// </summary>
		private static NodeProperty NodePropertyFromPropertyName(Type entity_type, string property_name)
		{
			Type property_type = CommonFunctions.GetPropertyType(entity_type, property_name, new char[] { '/' });

			NodePropertyTypes node_property_type;
			if (property_type == typeof(bool))
				node_property_type = NodePropertyTypes.Boolean;
			else if (property_type == typeof(DateTime))
				node_property_type = NodePropertyTypes.DateTime;
			else if (property_type == typeof(decimal))
				node_property_type = NodePropertyTypes.Float;
			else if (property_type == typeof(double))
				node_property_type = NodePropertyTypes.Float;
			else if (property_type == typeof(int))
				node_property_type = NodePropertyTypes.Float;
			else if (property_type == typeof(long))
				node_property_type = NodePropertyTypes.Float;
			else
				node_property_type = NodePropertyTypes.String;

			string property_display_name = GeneratePropertyDisplayName(property_name);
			return new NodeProperty(property_name, property_display_name, node_property_type);
		}

		/// <summary>
		/// Slashes become " - ", and a run of capitals is split from a preceding lowercase letter,
		/// digit or underscore. For example, "Customer/DisplayID" becomes "Customer - Display ID",
		/// while "UID" is unchanged.
		/// </summary>
		private static string GeneratePropertyDisplayName(string field_name)
		{
			// https://stackoverflow.com/questions/6520762/how-to-break-up-a-pascalcasestring-with-regex
			return System.Text.RegularExpressions.Regex.Replace(field_name.Replace("/", " - "), "([a-z0-9_])([A-Z]+)", "$1 $2");
		}

	}
}
