// Stand-in for the host SDK (PriraTor.Connectors.Sdk): client upload fields, field sets and document references.
using System.Collections.Generic;
using PriraTor.Connectors.Sdk.Client.Actions.Data;

namespace PriraTor.Connectors.Sdk.Client.Actions.Upload
{
	/// <summary>
	/// Every name the client connectors use, each its own member.
	/// </summary>
	public enum ValueRequiredTypes
	{
		None,
		AlwaysRequired,
		AlwaysIgnored,
		SetEntryOnly,
		BlankValuesOnly,
		Empty,
		EmptyValueFails,
		NotApplicable,
		CreateOnly,
		DataEntryOnly,
		Always,
	}

	/// <summary>
	/// Every name the client connectors use, each its own member.
	/// </summary>
	public enum DocumentReferenceTypes
	{
		Default,
		GUID,
		String,
		DocumentMetaData,
		Internal,
		Index,
		ConnectorState,
	}

	public interface ITargetField
	{
		string Name { get; }

		string Value { get; }
	}

	/// <summary>
	/// Items that can also be found by name.
	/// </summary>
	public interface IFieldsView<out T> : IEnumerable<T>
	{
		T this[string name] { get; }
	}

	/// <summary>
	/// A filled field set: its fields and the field sets inside it.
	/// </summary>
	public interface IFieldSet
	{
		string Name { get; }

		bool IsIgnored { get; }

		/// <summary>
		/// Null for the root field set.
		/// </summary>
		IFieldSet Parent { get; }

		IFieldSet Root { get; }

		IReadOnlyFieldDefinitionObject Definition { get; }

		/// <summary>
		/// Builtin and custom fields.
		/// </summary>
		IFieldsView<ITargetField> Fields { get; }

		IFieldsView<ITargetField> BuiltinFields { get; }

		IFieldsView<IFieldSet> FieldSets { get; }

		IFieldsView<IFieldSet> BuiltinFieldSets { get; }
	}

	/// <summary>
	/// Declares the fields and field sets of an upload.
	/// </summary>
	public interface IFieldSetDefinition
	{
		string[] AvailableFieldTypes { get; set; }

		bool AllowArbitraryFieldNameEntry { get; set; }

		/// <summary>
		/// The templates that instances of a repeatable field set are made from.
		/// </summary>
		IFieldSetTemplates Templates { get; }

		/// <summary>
		/// A max_length of 0 means unlimited; browsable fields get a browse button. The callers pass
		/// reserved as false; it is not used.
		/// </summary>
		void AddField(string name, string default_value, bool reserved, string[] field_types, string value_type, int min_length, int max_length, ValueRequiredTypes valueRequired = ValueRequiredTypes.None, bool browsable = false);

		IFieldSetDefinition AddFieldSet(string name, string[] field_types, bool allow_repeated_field_sets = false, ValueRequiredTypes valueRequired = ValueRequiredTypes.None);

		/// <summary>
		/// Adds a field set made from a template, e.g. "Line[1]" from "Line".
		/// </summary>
		IFieldSetDefinition AddFieldSet(string name, IFieldSetDefinition template, ValueRequiredTypes valueRequired);
	}

	public interface IFieldSetTemplates
	{
		IFieldSetDefinition AddFieldSet(string name, string[] field_types, bool allow_repeated_field_sets = false, ValueRequiredTypes valueRequired = ValueRequiredTypes.None);
	}

	public interface ICustomFields
	{
		void AddField(string name, string default_value, bool reserved, string[] field_types, string value_type, int min_length, int max_length, ValueRequiredTypes valueRequired = ValueRequiredTypes.None, bool browsable = false);
	}

	public interface IDocumentReferenceCollection
	{
		void Add(string id, string name, string value, string value2, string value3, DocumentReferenceTypes type = DocumentReferenceTypes.Default);
	}

	/// <summary>
	/// About the original file of an uploaded document.
	/// </summary>
	public interface IDocumentInfo
	{
	}
}
