using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MYOB.AccountRight.SDK.Services;
using PriraTor.Connectors.Sdk.Hosting;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using Xunit;

namespace PriraTor.Connectors.MyobAccountRight.Tests
{
	/// <summary>
	/// The server host's part for the service connector: Load, SettingDefinitions (on-premise
	/// Clearwater as Administrator unless overridden), RegisterActions, then the registered providers.
	/// </summary>
	internal sealed class ServiceRig
	{
		public readonly Service.Connector Connector = new Service.Connector();
		public readonly HostContext Context;
		public readonly StringWriter Log;
		public readonly HostSettings Connection;
		public readonly HostActions Actions = new HostActions();
		public ClientAuthorisation Authorisation = new ClientAuthorisation();

		public ServiceRig(params string[] ids_and_values)
		{
			Context = TestHost.NewContext(out Log);
			Assert.True(Connector.Load(Context));
			var values = new[] { "ServiceURL", TestHost.ON_PREMISE_URL, "Username", "Administrator", "CompanyFile", TestHost.CLEARWATER };
			Connection = TestHost.ConnectionSettings(settings => Connector.SettingDefinitions(Context, settings), values.Concat(ids_and_values).ToArray());
			Connector.RegisterActions(Context, Actions);
		}

		/// <summary>
		/// An action's settings: its definitions with the given values over their defaults.
		/// </summary>
		public static HostSettings Settings(Func<HostSettings, bool> define_settings, params string[] ids_and_values)
		{
			var settings = new HostSettings();
			Assert.True(define_settings(settings));
			for (int i = 0; i < ids_and_values.Length; i += 2)
			{
				settings.SetValue(ids_and_values[i], ids_and_values[i + 1]);
			}
			return settings;
		}

		/// <summary>
		/// Runs the upload action with its builtin field sets, filled by fill, and the given upload settings.
		/// </summary>
		public async Task<ActionResult> Upload(string id, Action<FieldSet> fill, DocumentReferences references, params string[] upload_values)
		{
			var upload = Actions.Create<IUpload>(id);
			var settings = Settings(s => upload.SettingDefinitions(Context, s), upload_values);
			var definition = new FieldSetDefinition();
			await upload.GetBuiltinUploadFieldsAsync(Context, Connection, Authorisation, settings, definition, CancellationToken.None);
			var fields = new FieldSet(definition);
			fill(fields);
			return await upload.UploadDocumentAsync(Context, Connection, Authorisation, settings, fields, "document.pdf", null, references, CancellationToken.None);
		}

		/// <summary>
		/// Reads a record back from the server through the service the connector's client makes.
		/// </summary>
		public T Read<TService, T>(Guid uid) where TService : ReadableService<T> where T : class
		{
			Assert.Equal(StatusCodes.Success, Connector.GetOrCreateClient(Context, Connection, Authorisation, out var client, out _, out _));
			return client.ApiSession.CreateService<TService>().Get(client.CompanyFile, uid, client.Credentials);
		}

		/// <summary>
		/// The first page of the service's records.
		/// </summary>
		public T[] ReadAll<TService, T>() where TService : ReadableRangeService<T> where T : class
		{
			Assert.Equal(StatusCodes.Success, Connector.GetOrCreateClient(Context, Connection, Authorisation, out var client, out _, out _));
			return client.ApiSession.CreateService<TService>().GetRange(client.CompanyFile, null, client.Credentials).Items.ToArray();
		}
	}
}
