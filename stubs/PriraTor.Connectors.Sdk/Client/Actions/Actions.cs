// Stand-in for the host SDK (PriraTor.Connectors.Sdk): the client action interfaces connectors implement.
using System;
using System.Collections.Generic;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;

namespace PriraTor.Connectors.Sdk.Client.Actions
{
	/// <summary>
	/// Names a client action provider for the host.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	public sealed class ActionDescriptorAttribute : Attribute
	{
		public ActionDescriptorAttribute()
		{
		}

		public ActionDescriptorAttribute(string id, string display_name)
		{
			Id = id;
			DisplayName = display_name;
		}

		public string Id { get; }

		public string DisplayName { get; }
	}

	public enum KfiFieldTypes
	{
		Generic,
		DropDown,
	}

	/// <summary>
	/// Field browse and lookup for an index field.
	/// </summary>
	public interface IKfiBrowse
	{
		bool SettingDefinitions(IContext context, ISettings kfi_field_settings);

		ActionResult FieldReturnsHiddenData(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out bool returns_hidden_data);

		ActionResult GetKfiFieldType(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out KfiFieldTypes field_type);

		ActionResult GetFieldValues(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values, List<string> hidden_values);

		ActionResult ShowBrowseDialog(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values, List<string> hidden_values);
	}

	public interface IValidation
	{
		bool SettingDefinitions(IContext context, ISettings validation_settings);

		ActionResult ValidateValues(IContext context, ISettings connection_settings, ISettings validation_settings, IEnumerable<string> values_to_validate, IList<string> validation_errors, out bool is_valid);
	}

	public interface IUploadDocument
	{
		bool SettingDefinitions(IContext context, ISettings upload_settings);

		ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set);

		ActionResult GetCustomUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields);

		ActionResult BrowseStaticFieldValue(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, string field_name, ref string field_value);

		ActionResult UploadDocument(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet upload_field_set, string document_path, string index_file_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info);
	}
}

namespace PriraTor.Connectors.Sdk.Client.Actions.Data
{
	/// <summary>
	/// What a filled field set tells about its definition.
	/// </summary>
	public interface IReadOnlyFieldDefinitionObject
	{
		/// <summary>
		/// The template the field set was made from; null when it was not made from one.
		/// </summary>
		string TemplateName { get; }
	}
}

// Namespaces the connectors import without using a type from them.
namespace PriraTor.Connectors.Sdk.Client.Actions.Logic
{
	internal static class NamespaceMarker
	{
	}
}

namespace PriraTor.Connectors.Sdk.Client.Documents
{
	internal static class NamespaceMarker
	{
	}
}

namespace PriraTor.Connectors.Sdk.Client.Scripting.Common.Upload
{
	internal static class NamespaceMarker
	{
	}
}
