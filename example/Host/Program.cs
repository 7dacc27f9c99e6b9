// Example host: a console host that loads a connector, registers its actions and runs the steps of a request file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MYOB.AccountRight.SDK.Service;
using Newtonsoft.Json;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Hosting;
using PriraTor.Connectors.Sdk.OAuth;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Actions.Search;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using ClientConnector = PriraTor.Connectors.MyobAccountRight.Client.Connector;
using ServiceConnector = PriraTor.Connectors.MyobAccountRight.Service.Connector;

namespace Host
{
	// A field set's values and, by name, its field sets (a set not there yet is made from the first template).
	public class FieldValues
	{
		/// <summary>
		/// Fill copies this onto FieldSet.IsIgnored.
		/// </summary>
		public bool Ignored { get; set; }
		/// <summary>
		/// Field name to value; Fill hands each pair to FieldSet.SetValue.
		/// </summary>
		public Dictionary<string, string> Fields { get; set; } = new();
		/// <summary>
		/// Child set name to its values. Fill adds each child from the first template of the
		/// parent's definition, then fills it recursively, so the JSON nesting mirrors the field
		/// set nesting.
		/// </summary>
		public Dictionary<string, FieldValues> Sets { get; set; } = new();
	}

	// Do names what the host does; Action is the provider's ActionDescriptor id.
	public class Step : FieldValues
	{
		/// <summary>
		/// Picks the branch in RunClientStep or RunServiceStep. An upload Do that is not recognised
		/// still creates the action and prints its built-in fields before throwing
		/// ArgumentException.
		/// </summary>
		public string Do { get; set; }
		/// <summary>
		/// Id given to HostActions.Create for uploads, lookups and searches. Browse,
		/// GetFieldValues, ShowBrowseDialog and ValidateValues find their action by interface
		/// instead.
		/// </summary>
		public string Action { get; set; }
		/// <summary>
		/// Connection setting opened by a client Browse step; the step header shows it when Action
		/// is null.
		/// </summary>
		public string Setting { get; set; }
		/// <summary>
		/// '/'-separated path for BrowseField. For "A/B/C", C is a field of set B, which sits
		/// inside set A of the root field set.
		/// </summary>
		public string Browse { get; set; }
		public string IndexFile { get; set; }
		public string Parent { get; set; }
		/// <summary>
		/// Merged into the shared connection settings before the step runs. These values stay set
		/// for every later step.
		/// </summary>
		public Dictionary<string, string> Connection { get; set; } = new();
		/// <summary>
		/// Applied to a fresh HostSettings for this step only, after the action has defined its
		/// settings.
		/// </summary>
		public Dictionary<string, string> Settings { get; set; } = new();
		/// <summary>
		/// Written into the context's placeholders, replacing equal keys; they persist into later
		/// steps.
		/// </summary>
		public Dictionary<string, string> Placeholders { get; set; } = new();
		/// <summary>
		/// Both lists are printed after GetFieldValues or ShowBrowseDialog, so the output shows
		/// what the call left in them.
		/// </summary>
		public List<string> Values { get; set; } = new();
		public List<string> Hidden { get; set; } = new();
		public SearchQuery Query { get; set; } = new();
	}

	/// <summary>
	/// Root of the request JSON.
	/// </summary>
	public class Request
	{
		/// <summary>
		/// "Client" or "Service"; any other value throws out of Main, before any step runs and
		/// without Unload.
		/// </summary>
		public string Connector { get; set; }
		public string DataFile { get; set; }
		public Dictionary<string, string> Connection { get; set; } = new();
		/// <summary>
		/// Run in order; a step that throws is reported, and the next step still runs.
		/// </summary>
		public List<Step> Steps { get; set; } = new();
	}

	internal static class Program
	{
		/// <summary>
		/// UserErrorMessages grows across all steps. Main counts the messages before each step so
		/// that only that step's messages are printed.
		/// </summary>
		private static readonly HostContext _context = new HostContext(Console.Error);
		/// <summary>
		/// Shared connection settings. The connector defines them, the request sets them once, and
		/// each step may change them.
		/// </summary>
		private static readonly HostSettings _connection = new HostSettings();
		private static readonly HostActions _actions = new HostActions();
		private static readonly CancellationToken _none = CancellationToken.None;
		/// <summary>
		/// Exactly one of _client and _service is set. Which one it is decides the step runner and
		/// the Unload call.
		/// </summary>
		private static ClientConnector _client;
		private static ServiceConnector _service;
		/// <summary>
		/// Starts empty and is replaced after an OAuth2 sign-in; every later service call receives
		/// it.
		/// </summary>
		private static ClientAuthorisation _authorisation = new ClientAuthorisation();

		[STAThread]
		private static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.Error.WriteLine("Usage: Host.exe request.json");
				// Exit code 2 marks a usage error; a step that throws gives 1.
				return 2;
			}

			var request = JsonConvert.DeserializeObject<Request>(File.ReadAllText(args[0]));
			// Loaded before either connector is created or loaded.
			AccountRightServer.Load(request.DataFile);

			if (request.Connector == "Client")
			{
				_client = new ClientConnector();
				Print("Load", _client.Load(_context));
				Print("Heartbeat", _client.Heartbeat(_context));
				// Defines the connection settings before the request's connection values are
				// written into them.
				Print("SettingDefinitions", _client.SettingDefinitions(_context, _connection));
				_client.RegisterActions(_context, _actions);
			}
			else if (request.Connector == "Service")
			{
				_service = new ServiceConnector();
				Print("Load", _service.Load(_context));
				Print("Heartbeat", _service.Heartbeat(_context));
				Print("SettingDefinitions", _service.SettingDefinitions(_context, _connection));
				_service.RegisterActions(_context, _actions);
			}
			else
			{
				throw new ArgumentException("Connector must be Client or Service");
			}

			// Applied after RegisterActions and before the first step.
			SetValues(_connection, request.Connection);
			Print("Actions", string.Join(", ", _actions.Registrations));

			// Stays 0 unless some step throws. User messages do not change it.
			var exit_code = 0;
			for (int i = 0; i < request.Steps.Count; i++)
			{
				var step = request.Steps[i];
				var messages_before = _context.UserErrorMessages.Count;
				// Step 3 with Do "Lookup" and Action "x" prints "== 3 Lookup x". TrimEnd drops the
				// trailing space when both Action and Setting are null.
				Console.WriteLine($"== {i + 1} {step.Do} {step.Action ?? step.Setting}".TrimEnd());

				try
				{
					// These assignments sit inside the try, so a failure here is reported like any
					// other step failure.
					SetValues(_connection, step.Connection);
					SetValues(_context.Placeholders, step.Placeholders);
					if (_client != null)
					{
						RunClientStep(step);
					}
					else
					{
						RunServiceStep(step);
					}
				}
				catch (Exception ex)
				{
					// Printing the exception through string concatenation shows its full ToString,
					// including the stack trace.
					Print("Threw", ex);
					exit_code = 1;
				}

				// Runs even when the step threw, so messages logged before the failure still
				// appear.
				foreach (var message in _context.UserErrorMessages.Skip(messages_before))
				{
					Print("User message", message);
				}
			}

			// The cast gives both branches of the conditional the common type object.
			Print("Unload", _client != null ? (object)_client.Unload(_context) : _service.Unload(_context));
			return exit_code;
		}

		private static void RunClientStep(Step step)
		{
			if (step.Do == "Browse")
			{
				// The setting's value is printed whether the dialog was cancelled or not.
				Print("Result", _connection.Browse(step.Setting, _context).Cancel ? "Cancel" : "OK");
				Print(step.Setting, _connection[step.Setting].Value);
			}
			else if (step.Do == "GetFieldValues" || step.Do == "ShowBrowseDialog")
			{
				// Single throws unless exactly one IKfiBrowse action is registered.
				var kfi = (IKfiBrowse)_actions.Find<IKfiBrowse>().Single().Create();
				var settings = Settings(s => kfi.SettingDefinitions(_context, s), step.Settings);
				// Both calls get the same settings and the step's two lists.
				Print("Result", step.Do == "GetFieldValues"
					? kfi.GetFieldValues(_context, _connection, settings, step.Values, step.Hidden)
					: kfi.ShowBrowseDialog(_context, _connection, settings, step.Values, step.Hidden));
				Print("Display values", string.Join(" | ", step.Values));
				Print("Hidden values", string.Join(" | ", step.Hidden));
			}
			else if (step.Do == "ValidateValues")
			{
				var validation = (IValidation)_actions.Find<IValidation>().Single().Create();
				var settings = Settings(s => validation.SettingDefinitions(_context, s), step.Settings);
				var errors = new List<string>();
				Print("Result", validation.ValidateValues(_context, _connection, settings, step.Values, errors, out var is_valid));
				// is_valid comes first, then the collected errors, e.g. "False | first error".
				Print("Valid", string.Join(" | ", errors.Prepend(is_valid.ToString())));
			}
			else
			{
				var upload = _actions.Create<IUploadDocument>(step.Action);
				var settings = Settings(s => upload.SettingDefinitions(_context, s), step.Settings);
				// Starts empty; GetBuiltinUploadFields fills it, and the FieldSet is then built
				// from it.
				var definition = new FieldSetDefinition();
				Print("GetBuiltinUploadFields", upload.GetBuiltinUploadFields(_context, _connection, settings, definition));
				// Filled before the branch, so UploadFields, BrowseField and Upload all see the
				// step's values.
				var field_set = Fill(new FieldSet(definition), step);

				if (step.Do == "UploadFields")
				{
					var custom_fields = new CustomFields();
					Describe(definition, "");
					Print("GetCustomUploadFields", upload.GetCustomUploadFields(_context, _connection, settings, field_set, custom_fields));
					Print("Custom fields", string.Join(", ", custom_fields.Fields.Select(field => field.Name)));
				}
				else if (step.Do == "BrowseField")
				{
					var path = step.Browse.Split('/');
					// For "A/B/C", Take yields A and B. Aggregate then walks from field_set into
					// FieldSets["A"] and then into its FieldSets["B"]. A one-part path browses the
					// root set.
					var browsed_set = path.Take(path.Length - 1).Aggregate(field_set, (set, name) => set.FieldSets[name]);
					// The value starts as the field's current value, or "" if the field is absent.
					// It is passed by ref and printed after the call.
					var value = browsed_set.Fields.Find(path.Last())?.Value ?? "";
					Print("Result", upload.BrowseStaticFieldValue(_context, _connection, settings, browsed_set, path.Last(), ref value));
					Print("Value", value);
				}
				else if (step.Do == "Upload")
				{
					var references = new DocumentReferences();
					Print("Result", upload.UploadDocument(_context, _connection, settings, field_set, null, step.IndexFile, references, null));
					Print("References", string.Join(" | ", references.Items));
				}
				else
				{
					throw new ArgumentException("Unknown step: " + step.Do);
				}
			}
		}

		private static void RunServiceStep(Step step)
		{
			if (step.Do == "CheckUserAuth")
			{
				var parameters = new InteractiveAuthorisationParameters();
				Print("InteractiveAuthorisationParameters", _service.InteractiveAuthorisationParameters(_context, _connection, parameters) + " " + parameters.Type);

				// For OAuth2 the host signs the user in and hands the token to every later step.
				var oauth = parameters.OAuth2;
				// Only OAuth2 triggers a sign-in. Any other type keeps the current _authorisation.
				if (parameters.Type == InteractiveAuthorisationTypes.OAuth2)
				{
					Print("OAuth2", oauth.GrantType + " ClientId=" + oauth.ClientId);
					var client = new OAuthClient { ClientId = oauth.ClientId, ClientSecret = oauth.ClientSecret, RedirectUri = oauth.RedirectUri, Scope = new[] { oauth.Scope } };
					// Implicit maps to the implicit grant; every other grant type uses the
					// authorization code grant.
					var grant = oauth.GrantType == OAuth2GrantTypes.Implicit ? GrantTypes.ImplicitGrant : GrantTypes.AuthorizationCode;
					var provider = AuthorizationProviderFactory.Create(grant, new AuthorizationServer(oauth.AuthorizationEndpointUri, oauth.TokenEndpointUri));
					// Result blocks this thread until sign-in ends. The login window runs on the
					// STA main thread.
					var token = OAuthUtil.ShowLoginWindowAndGetAccessTokenAsync(_context, client, provider, null, null).Result;
					// Replaces the authorisation for this and all later service steps.
					_authorisation = new ClientAuthorisation { Type = InteractiveAuthorisationTypes.OAuth2, OAuth = token };
				}

				Print("CheckUserAuth", _service.CheckUserAuth(_context, _connection, _authorisation));
			}
			else if (step.Do == "Lookup")
			{
				var lookup = _actions.Create<ILookup>(step.Action);
				var settings = Settings(s => lookup.SettingDefinitions(_context, s), step.Settings);
				var result = lookup.LookupValuesAsync(_context, _connection, _authorisation, settings, _none).Result;
				Print("Result", Status(result.StatusCode, result.Message, result.InteractiveAuthorisationRequired));
				Print("Values", string.Join(" | ", result.Values.Select(value => value.Name + " = " + value.Value)));
			}
			else if (step.Do == "Search")
			{
				var search = _actions.Create<ISearch>(step.Action);
				var settings = Settings(s => search.SettingDefinitions(_context, s), step.Settings);
				// The search types are fetched and printed before the nodes are searched under
				// Parent with the step's Query.
				var types = search.GetSearchTypesAsync(_context, _connection, _authorisation, settings, _none).Result;
				Print("Search types", Status(types.StatusCode, types.Message, false) + " " + string.Join(", ", types.SearchTypes.Select(type => type.Id + " " + type.Name)));
				var nodes = search.SearchNodesAsync(_context, _connection, _authorisation, settings, step.Query, step.Parent, _none).Result;
				Print("Result", Status(nodes.StatusCode, nodes.Message, nodes.InteractiveAuthorisationRequired));
				foreach (var node in nodes.Nodes)
				{
					// A node without Properties prints nothing after the colon.
					Print("Node", $"{node.Id} {node.Name}{(node.IsContainer ? " (container)" : "")}: " + string.Join("; ", node.Properties?.Select(property => property.Key + "=" + property.Value) ?? new string[0]));
				}
			}
			else
			{
				var upload = _actions.Create<IUpload>(step.Action);
				var settings = Settings(s => upload.SettingDefinitions(_context, s), step.Settings);
				var definition = new FieldSetDefinition();
				Print("GetBuiltinUploadFieldsAsync", upload.GetBuiltinUploadFieldsAsync(_context, _connection, _authorisation, settings, definition, _none).Result);

				if (step.Do == "UploadFields")
				{
					// Unlike the client branch, this only describes the built-in fields; it
					// fetches no custom fields.
					Describe(definition, "");
				}
				else if (step.Do == "Upload")
				{
					var references = new DocumentReferences();
					// Here the field set is filled only for Upload, so Fields and Sets play no
					// part in UploadFields.
					var result = upload.UploadDocumentAsync(_context, _connection, _authorisation, settings, Fill(new FieldSet(definition), step), null, step.IndexFile, references, _none).Result;
					Print("Result", Status(result.StatusCode, result.Message, result.InteractiveAuthorisationRequired));
					Print("References", string.Join(" | ", references.Items));
				}
				else
				{
					throw new ArgumentException("Unknown step: " + step.Do);
				}
			}
		}

		/// <summary>
		/// Definition comes first, so the values land on defined settings. The bool that define
		/// returns is ignored.
		/// </summary>
		private static HostSettings Settings(Func<HostSettings, bool> define, Dictionary<string, string> values)
		{
			var settings = new HostSettings();
			define(settings);
			SetValues(settings, values);
			return settings;
		}

		private static void SetValues(HostSettings settings, Dictionary<string, string> values)
		{
			foreach (var value in values)
			{
				settings.SetValue(value.Key, value.Value);
			}
		}

		/// <summary>
		/// Overwrites equal keys; it does not clear keys that values lacks.
		/// </summary>
		private static void SetValues(IDictionary<string, string> target, Dictionary<string, string> values)
		{
			foreach (var value in values)
			{
				target[value.Key] = value.Value;
			}
		}

		private static FieldSet Fill(FieldSet field_set, FieldValues values)
		{
			field_set.IsIgnored = values.Ignored;
			foreach (var field in values.Fields)
			{
				field_set.SetValue(field.Key, field.Value);
			}

			foreach (var child in values.Sets)
			{
				// A child takes the first template name of its parent's definition, or null if
				// there is none. Its own children then use the child's definition.
				Fill(field_set.AddFieldSet(child.Key, field_set.Definition.Templates.Items.FirstOrDefault()?.Name), child.Value);
			}

			return field_set;
		}

		private static void Describe(FieldSetDefinition definition, string indent)
		{
			// The root definition has the empty name, so its line is labelled "Fields". Child sets
			// are indented two spaces, and templates are also prefixed "template ".
			Console.WriteLine($"{indent}{(definition.Name == "" ? "Fields" : definition.Name)}: {string.Join(", ", definition.Fields.Select(field => field.Name))}");
			foreach (var child in definition.FieldSets)
			{
				Describe(child, indent + "  ");
			}

			foreach (var template in definition.Templates.Items)
			{
				Describe(template, indent + "  template ");
			}
		}

		private static string Status(object status_code, string message, bool interactive_authorisation_required)
		{
			// Status "OK" with a null message and the flag set gives "OK (interactive
			// authorisation required)".
			return status_code + (message == null ? "" : ": " + message) + (interactive_authorisation_required ? " (interactive authorisation required)" : "");
		}

		private static void Print(string label, object value)
		{
			Console.WriteLine(label + ": " + value);
		}
	}
}
