using System;
using System.IO;
using MYOB.AccountRight.SDK.Services;
using PriraTor.Connectors.MyobAccountRight.Client;
using PriraTor.Connectors.MyobAccountRight.Library;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Hosting;

namespace PriraTor.Connectors.MyobAccountRight.Tests
{
	/// <summary>
	/// The host's part for one client upload: the connector loaded with on-premise settings for
	/// Clearwater Trading, the upload action registered under its id, its settings and its field set.
	/// </summary>
	internal sealed class ClientUploadHost
	{
		public ClientUploadHost(string action_id, params string[] upload_settings)
		{
			Context = TestHost.NewContext(out StringWriter log);
			Log = log;
			Connector = new Connector();
			Connector.Load(Context);
			Connection = TestHost.ConnectionSettings(settings => Connector.SettingDefinitions(Context, settings),
				"ServiceURL", TestHost.ON_PREMISE_URL, "Username", "Administrator", "CompanyFile", TestHost.CLEARWATER);

			var actions = new HostActions();
			Connector.RegisterActions(Context, actions);
			Upload = actions.Create<IUploadDocument>(action_id);

			Settings = new HostSettings();
			Upload.SettingDefinitions(Context, Settings);
			for (int i = 0; i < upload_settings.Length; i += 2)
			{
				Settings.SetValue(upload_settings[i], upload_settings[i + 1]);
			}

			Definition = new FieldSetDefinition();
			BuiltinResult = Upload.GetBuiltinUploadFields(Context, Connection, Settings, Definition);
			Fields = new FieldSet(Definition);
		}

		public HostContext Context { get; }

		public StringWriter Log { get; }

		public Connector Connector { get; }

		public HostSettings Connection { get; }

		public HostSettings Settings { get; }

		public IUploadDocument Upload { get; }

		public FieldSetDefinition Definition { get; }

		public ActionResult BuiltinResult { get; }

		public FieldSet Fields { get; }

		public DocumentReferences References { get; } = new DocumentReferences();

		public ActionResult Run()
		{
			return Upload.UploadDocument(Context, Connection, Settings, Fields, "invoice.pdf", null, References, null);
		}

		/// <summary>
		/// Presses the browse button of a field in a field set, as the host does.
		/// </summary>
		public ActionResult Browse(FieldSet field_set, string field_name, ref string value)
		{
			return Upload.BrowseStaticFieldValue(Context, Connection, Settings, field_set, field_name, ref value);
		}

		/// <summary>
		/// Adds a field set made from a template under the named set and fills it with name, value pairs.
		/// </summary>
		public FieldSet AddSet(string parent, string name, string template, params string[] names_and_values)
		{
			return Fill(Fields.FieldSets[parent].AddFieldSet(name, template), names_and_values);
		}

		public static FieldSet Fill(FieldSet field_set, params string[] names_and_values)
		{
			for (int i = 0; i < names_and_values.Length; i += 2)
			{
				field_set.SetValue(names_and_values[i], names_and_values[i + 1]);
			}

			return field_set;
		}

		public ApiClient Client()
		{
			if (!Connector.GetOrCreateClient(Context, Connection, out ApiClient client))
			{
				throw new InvalidOperationException(Log.ToString());
			}

			return client;
		}

		/// <summary>
		/// Reads a record back from the server stand-in through one of its services.
		/// </summary>
		public T Read<TService, T>(Guid uid) where TService : ReadableService<T> where T : class
		{
			var client = Client();
			return client.ApiSession.CreateService<TService>().Get(client.CompanyFile, uid, client.Credentials);
		}

		public Guid ReferenceUid(string id)
		{
			return Guid.Parse(References.Items.Find(item => item.Id == id).Value);
		}
	}
}
