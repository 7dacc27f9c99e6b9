// Stand-in for the host SDK (PriraTor.Connectors.Sdk): service upload fields, field sets and document references.
using System.Collections.Generic;

namespace PriraTor.Connectors.Sdk.Service.Actions.Upload
{
	/// <summary>
	/// Every name the service connectors use, each its own member.
	/// </summary>
	public enum ValueRequiredTypes
	{
		No,
		Yes,
		OPTIONAL,
		EXACT,
		Allow,
		Disallow,
		NotEmpty,
		Conditional,
	}

	/// <summary>
	/// Every name the service connectors use, each its own member.
	/// </summary>
	public enum DocumentReferenceTypes
	{
		TEXT,
		String,
		UserDefined,
		Connector,
		Key,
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

	public interface IReadOnlyFieldDefinitionObject
	{
		/// <summary>
		/// The template the field set was made from; null when it was not made from one.
		/// </summary>
		string TemplateName { get; }
	}

	/// <summary>
	/// A filled field set: its fields and the field sets inside it.
	/// </summary>
	public interface IFieldSet
	{
		string Name { get; }

		bool IsIgnored { get; }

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

		IFieldSetTemplates Templates { get; }

		/// <summary>
		/// A max_length of 0 means unlimited. The callers pass reserved as false; it is not used.
		/// </summary>
		void AddField(string name, string default_value, bool reserved, string[] field_types, string value_type = "String", int min_length = 0, int max_length = 0, ValueRequiredTypes valueRequired = ValueRequiredTypes.No);

		IFieldSetDefinition AddFieldSet(string name, string[] field_types, bool allow_repeated_field_sets = false, ValueRequiredTypes valueRequired = ValueRequiredTypes.No);

		IFieldSetDefinition AddFieldSet(string name, IFieldSetDefinition template, ValueRequiredTypes valueRequired);
	}

	public interface IFieldSetTemplates
	{
		IFieldSetDefinition AddFieldSet(string name, string[] field_types, bool allow_repeated_field_sets = false, ValueRequiredTypes valueRequired = ValueRequiredTypes.No);
	}

	public interface ICustomFields
	{
	}

	public interface IDocumentReferenceCollection
	{
		void Add(string id, string name, string value, string value2, string value3, DocumentReferenceTypes type);
	}
}
