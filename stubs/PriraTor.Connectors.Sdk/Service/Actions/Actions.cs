// Stand-in for the host SDK (PriraTor.Connectors.Sdk): the service action interfaces and their results.
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PriraTor.Connectors.Sdk.Service.Actions.Lookup;
using PriraTor.Connectors.Sdk.Service.Actions.Search;
using PriraTor.Connectors.Sdk.Service.Actions.Upload;
using PriraTor.Connectors.Sdk.Service.Authorisation;

namespace PriraTor.Connectors.Sdk.Service.Actions
{
	public interface ILookup
	{
		bool SettingDefinitions(IContext context, ISettings lookup_settings);

		Task<LookupValuesResult> LookupValuesAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings lookup_settings, CancellationToken cancellation_token);
	}

	public interface ISearch
	{
		bool SettingDefinitions(IContext context, ISettings search_settings);

		Task<GetSearchTypesResult> GetSearchTypesAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings search_settings, CancellationToken cancellation_token);

		Task<SearchNodesResult> SearchNodesAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings search_settings, SearchQuery search_query, string parent_id, CancellationToken cancellation_token);
	}

	public interface IUpload
	{
		bool SettingDefinitions(IContext context, ISettings upload_settings);

		Task<ActionResult> GetBuiltinUploadFieldsAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings upload_settings, IFieldSetDefinition upload_field_set, CancellationToken cancellation_token);

		Task<ActionResult> GetCustomUploadFieldsAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields, CancellationToken cancellation_token);

		Task<ActionResult> UploadDocumentAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings upload_settings, IFieldSet upload_field_set, string document_path, string index_file_path, IDocumentReferenceCollection document_references, CancellationToken cancellation_token);
	}
}

namespace PriraTor.Connectors.Sdk.Service.Actions.Lookup
{
	public class LookupValue
	{
		public string Name { get; set; }

		public string Value { get; set; }
	}

	public class LookupValuesResult
	{
		public LookupValuesResult(StatusCodes status_code, string message)
		{
			StatusCode = status_code;
			Message = message;
			Values = new List<LookupValue>();
		}

		public LookupValuesResult(StatusCodes status_code, List<LookupValue> values)
		{
			StatusCode = status_code;
			Values = values ?? new List<LookupValue>();
		}

		public StatusCodes StatusCode { get; }

		public string Message { get; }

		public List<LookupValue> Values { get; }

		public bool InteractiveAuthorisationRequired { get; set; }
	}
}

namespace PriraTor.Connectors.Sdk.Service.Actions.Search
{
	public enum LogicalOperators
	{
		And,
		Or,
	}

	public enum FilterOperators
	{
		Contains,
		StartsWith,
		EndsWith,
		Equals,
	}

	public enum NodePropertyTypes
	{
		String,
		Boolean,
		Date,
		DateTime,
		Float,
	}

	public class SearchType
	{
		public SearchType(string id, string name)
		{
			Id = id;
			Name = name;
		}

		public string Id { get; }

		public string Name { get; }
	}

	public class GetSearchTypesResult
	{
		public GetSearchTypesResult(StatusCodes status_code, string message)
		{
			StatusCode = status_code;
			Message = message;
			SearchTypes = new SearchType[0];
		}

		public GetSearchTypesResult(StatusCodes status_code, SearchType[] search_types)
		{
			StatusCode = status_code;
			SearchTypes = search_types ?? new SearchType[0];
		}

		public StatusCodes StatusCode { get; }

		public string Message { get; }

		public SearchType[] SearchTypes { get; }
	}

	public class SearchFilter
	{
		public string FieldId { get; set; }

		public FilterOperators Operator { get; set; }

		public string Value { get; set; }
	}

	/// <summary>
	/// Filters joined by one logical operator.
	/// </summary>
	public class SearchQuery
	{
		public IList<SearchFilter> Filters { get; } = new List<SearchFilter>();

		public LogicalOperators Operator { get; set; }
	}

	public class NodeProperty
	{
		public NodeProperty(string id, string display_name, NodePropertyTypes type)
		{
			Id = id;
			DisplayName = display_name;
			Type = type;
		}

		public string Id { get; }

		public string DisplayName { get; }

		public NodePropertyTypes Type { get; }
	}

	public class SearchNode
	{
		public string Id { get; set; }

		public string Name { get; set; }

		public bool IsContainer { get; set; }

		public bool HasChildren { get; set; }

		/// <summary>
		/// Property values by NodeProperty id.
		/// </summary>
		public Dictionary<string, string> Properties { get; set; }
	}

	public class SearchNodesResult
	{
		public SearchNodesResult(StatusCodes status_code, string message)
		{
			StatusCode = status_code;
			Message = message;
			Properties = new List<NodeProperty>();
			Nodes = new List<SearchNode>();
		}

		public SearchNodesResult(StatusCodes status_code, IEnumerable<NodeProperty> properties, List<SearchNode> nodes)
		{
			StatusCode = status_code;
			Properties = new List<NodeProperty>(properties ?? new NodeProperty[0]);
			Nodes = nodes ?? new List<SearchNode>();
		}

		public StatusCodes StatusCode { get; }

		public string Message { get; }

		public List<NodeProperty> Properties { get; }

		public List<SearchNode> Nodes { get; }

		public bool InteractiveAuthorisationRequired { get; set; }
	}
}
