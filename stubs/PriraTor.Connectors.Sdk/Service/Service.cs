// Stand-in for the host SDK (PriraTor.Connectors.Sdk): what the server host hands a service connector.
using System;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Service.Authorisation;

namespace PriraTor.Connectors.Sdk.Service
{
	public interface IContext : IContextBase
	{
	}

	public interface ISetting
	{
		string Value { get; }

		bool Checked { get; }
	}

	public interface ISettings
	{
		ISetting this[string id] { get; }

		void AddTextSetting(string id, string name, string description, TextBoxValidations validation, string default_value);

		void AddPasswordSetting(string id, string name, string description, string default_value);

		void AddListSetting(string id, string name, string description, string default_value, string[] values);

		void AddCheckBoxSetting(string id, string name, string description, string checked_value, string unchecked_value, bool default_checked = true);
	}

	public interface IConnector
	{
		string Id { get; }

		string DisplayName { get; }

		string Description { get; }

		void RegisterActions(IContext context, IConnectorActions actions);

		bool SettingDefinitions(IContext context, ISettings connection_settings);

		bool Heartbeat(IContext context);

		bool InteractiveAuthorisationParameters(IContext context, ISettings connection_settings, InteractiveAuthorisationParameters authorisation_parameters);

		ActionResult CheckUserAuth(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation);

		bool Load(IContext context);

		bool Unload(IContext context);
	}

	/// <summary>
	/// Names a service action provider for the host.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	public sealed class ActionDescriptorAttribute : Attribute
	{
		public ActionDescriptorAttribute(string id, string display_name)
		{
			Id = id;
			DisplayName = display_name;
		}

		public string Id { get; }

		public string DisplayName { get; }

		public string Description { get; set; }
	}

	/// <summary>
	/// Every status name the service connectors use, each its own member.
	/// </summary>
	public enum StatusCodes
	{
		Success,
		Good,
		OK,
		Successful,
		Error,
		INTERNAL_ERROR,
		Failed,
		Processing,
		BadUserCredentials,
		BadRequest,
		BadUnexpectedError,
	}

	public enum TextBoxValidations
	{
		None,
		Integer,
		RequiredInteger,
	}

	/// <summary>
	/// The result of a service action. Without arguments it is Success with no message.
	/// </summary>
	public class ActionResult
	{
		public ActionResult() : this(StatusCodes.Success)
		{
		}

		public ActionResult(StatusCodes status_code, string message = null)
		{
			StatusCode = status_code;
			Message = message;
		}

		public StatusCodes StatusCode { get; }

		public string Message { get; }

		/// <summary>
		/// Asks the host to sign the user in before trying again.
		/// </summary>
		public bool InteractiveAuthorisationRequired { get; set; }

		public override string ToString()
		{
			return Message == null ? StatusCode.ToString() : StatusCode + ": " + Message;
		}
	}
}
