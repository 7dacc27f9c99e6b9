// Stand-in for the host SDK (PriraTor.Connectors.Sdk): a host's upload field definitions and filled field sets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ClientData = PriraTor.Connectors.Sdk.Client.Actions.Data;
using ClientUpload = PriraTor.Connectors.Sdk.Client.Actions.Upload;
using ServiceUpload = PriraTor.Connectors.Sdk.Service.Actions.Upload;

namespace PriraTor.Connectors.Sdk.Hosting
{
	/// <summary>
	/// One declared upload field.
	/// </summary>
	public class FieldDefinition
	{
		internal FieldDefinition(string name, string default_value, string[] field_types, string value_type, int min_length, int max_length, string value_required, bool browsable)
		{
			Name = name;
			DefaultValue = default_value ?? "";
			FieldTypes = field_types;
			ValueType = value_type;
			MinLength = min_length;
			MaxLength = max_length;
			ValueRequired = value_required;
			Browsable = browsable;
		}

		public string Name { get; }

		public string DefaultValue { get; }

		public string[] FieldTypes { get; }

		public string ValueType { get; }

		public int MinLength { get; }

		/// <summary>
		/// 0 means unlimited.
		/// </summary>
		public int MaxLength { get; }

		/// <summary>
		/// The name of the ValueRequiredTypes member the connector gave.
		/// </summary>
		public string ValueRequired { get; }

		public bool Browsable { get; }
	}

	/// <summary>
	/// The fields and field sets a connector declares, for client and service uploads. Pass a new
	/// one to GetBuiltinUploadFields, then build a FieldSet from it.
	/// </summary>
	public class FieldSetDefinition : ClientUpload.IFieldSetDefinition, ServiceUpload.IFieldSetDefinition, ClientData.IReadOnlyFieldDefinitionObject, ServiceUpload.IReadOnlyFieldDefinitionObject
	{
		public FieldSetDefinition() : this("", null)
		{
		}

		public FieldSetDefinition(string name, string template_name)
		{
			Name = name;
			TemplateName = template_name;
		}

		public string Name { get; }

		/// <summary>
		/// The template this definition was made from; null when none.
		/// </summary>
		public string TemplateName { get; }

		public string[] FieldTypes { get; private set; }

		/// <summary>
		/// True when the set holds any number of field sets made from its templates.
		/// </summary>
		public bool Repeatable { get; private set; }

		public string ValueRequired { get; private set; }

		public string[] AvailableFieldTypes { get; set; }

		public bool AllowArbitraryFieldNameEntry { get; set; }

		public List<FieldDefinition> Fields { get; } = new List<FieldDefinition>();

		public List<FieldSetDefinition> FieldSets { get; } = new List<FieldSetDefinition>();

		public FieldSetTemplates Templates { get; private set; } = new FieldSetTemplates();

		ClientUpload.IFieldSetTemplates ClientUpload.IFieldSetDefinition.Templates => Templates;

		ServiceUpload.IFieldSetTemplates ServiceUpload.IFieldSetDefinition.Templates => Templates;

		void ClientUpload.IFieldSetDefinition.AddField(string name, string default_value, bool reserved, string[] field_types, string value_type, int min_length, int max_length, ClientUpload.ValueRequiredTypes valueRequired, bool browsable)
		{
			Fields.Add(new FieldDefinition(name, default_value, field_types, value_type, min_length, max_length, valueRequired.ToString(), browsable));
		}

		void ServiceUpload.IFieldSetDefinition.AddField(string name, string default_value, bool reserved, string[] field_types, string value_type, int min_length, int max_length, ServiceUpload.ValueRequiredTypes valueRequired)
		{
			Fields.Add(new FieldDefinition(name, default_value, field_types, value_type, min_length, max_length, valueRequired.ToString(), false));
		}

		ClientUpload.IFieldSetDefinition ClientUpload.IFieldSetDefinition.AddFieldSet(string name, string[] field_types, bool allow_repeated_field_sets, ClientUpload.ValueRequiredTypes valueRequired)
		{
			return AddChild(Create(name, field_types, allow_repeated_field_sets, valueRequired.ToString()));
		}

		ClientUpload.IFieldSetDefinition ClientUpload.IFieldSetDefinition.AddFieldSet(string name, ClientUpload.IFieldSetDefinition template, ClientUpload.ValueRequiredTypes valueRequired)
		{
			return AddChild(FromTemplate(name, template, valueRequired.ToString()));
		}

		ServiceUpload.IFieldSetDefinition ServiceUpload.IFieldSetDefinition.AddFieldSet(string name, string[] field_types, bool allow_repeated_field_sets, ServiceUpload.ValueRequiredTypes valueRequired)
		{
			return AddChild(Create(name, field_types, allow_repeated_field_sets, valueRequired.ToString()));
		}

		ServiceUpload.IFieldSetDefinition ServiceUpload.IFieldSetDefinition.AddFieldSet(string name, ServiceUpload.IFieldSetDefinition template, ServiceUpload.ValueRequiredTypes valueRequired)
		{
			return AddChild(FromTemplate(name, template, valueRequired.ToString()));
		}

		internal static FieldSetDefinition Create(string name, string[] field_types, bool repeatable, string value_required)
		{
			return new FieldSetDefinition(name, null) { FieldTypes = field_types, Repeatable = repeatable, ValueRequired = value_required };
		}

		/// <summary>
		/// A definition with the template's fields, field sets and templates.
		/// </summary>
		internal static FieldSetDefinition FromTemplate(string name, object template, string value_required)
		{
			if (!(template is FieldSetDefinition source))
			{
				throw new ArgumentException("The template must be a definition made by this host");
			}

			var result = new FieldSetDefinition(name, source.Name)
			{
				FieldTypes = source.FieldTypes,
				Repeatable = source.Repeatable,
				ValueRequired = value_required,
				Templates = source.Templates,
			};

			result.Fields.AddRange(source.Fields);
			result.FieldSets.AddRange(source.FieldSets);
			return result;
		}

		private FieldSetDefinition AddChild(FieldSetDefinition child)
		{
			FieldSets.Add(child);
			return child;
		}
	}

	/// <summary>
	/// The templates of a repeatable field set.
	/// </summary>
	public class FieldSetTemplates : ClientUpload.IFieldSetTemplates, ServiceUpload.IFieldSetTemplates
	{
		public List<FieldSetDefinition> Items { get; } = new List<FieldSetDefinition>();

		/// <summary>
		/// The template with the name (ignoring case), or null.
		/// </summary>
		public FieldSetDefinition Find(string name)
		{
			return Items.FirstOrDefault(template => string.Equals(template.Name, name, StringComparison.OrdinalIgnoreCase));
		}

		ClientUpload.IFieldSetDefinition ClientUpload.IFieldSetTemplates.AddFieldSet(string name, string[] field_types, bool allow_repeated_field_sets, ClientUpload.ValueRequiredTypes valueRequired)
		{
			return Add(FieldSetDefinition.Create(name, field_types, allow_repeated_field_sets, valueRequired.ToString()));
		}

		ServiceUpload.IFieldSetDefinition ServiceUpload.IFieldSetTemplates.AddFieldSet(string name, string[] field_types, bool allow_repeated_field_sets, ServiceUpload.ValueRequiredTypes valueRequired)
		{
			return Add(FieldSetDefinition.Create(name, field_types, allow_repeated_field_sets, valueRequired.ToString()));
		}

		private FieldSetDefinition Add(FieldSetDefinition template)
		{
			Items.Add(template);
			return template;
		}
	}

	/// <summary>
	/// The custom fields a connector offers for a field set.
	/// </summary>
	public class CustomFields : ClientUpload.ICustomFields, ServiceUpload.ICustomFields
	{
		public List<FieldDefinition> Fields { get; } = new List<FieldDefinition>();

		void ClientUpload.ICustomFields.AddField(string name, string default_value, bool reserved, string[] field_types, string value_type, int min_length, int max_length, ClientUpload.ValueRequiredTypes valueRequired, bool browsable)
		{
			Fields.Add(new FieldDefinition(name, default_value, field_types, value_type, min_length, max_length, valueRequired.ToString(), browsable));
		}
	}

	/// <summary>
	/// A field with its value.
	/// </summary>
	public class TargetField : ClientUpload.ITargetField, ServiceUpload.ITargetField
	{
		internal TargetField(string name, string value, bool is_builtin)
		{
			Name = name;
			Value = value;
			IsBuiltin = is_builtin;
		}

		public string Name { get; }

		public string Value { get; set; }

		public bool IsBuiltin { get; }

		public override string ToString()
		{
			return Name + " = " + Value;
		}
	}

	/// <summary>
	/// A live view of fields or field sets, found by name ignoring case.
	/// </summary>
	public class FieldsView<T> : ClientUpload.IFieldsView<T>, ServiceUpload.IFieldsView<T> where T : class
	{
		private readonly Func<IEnumerable<T>> _items;
		private readonly Func<T, string> _name_of;

		internal FieldsView(Func<IEnumerable<T>> items, Func<T, string> name_of)
		{
			_items = items;
			_name_of = name_of;
		}

		/// <summary>
		/// Throws a KeyNotFoundException when no item has the name.
		/// </summary>
		public T this[string name] => Find(name) ?? throw new KeyNotFoundException($"No field or field set '{name}'");

		public int Count => _items().Count();

		public T Find(string name)
		{
			return _items().FirstOrDefault(item => string.Equals(_name_of(item), name, StringComparison.OrdinalIgnoreCase));
		}

		public IEnumerator<T> GetEnumerator()
		{
			return _items().GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	/// <summary>
	/// A filled field set, for client and service uploads. New FieldSet(definition) gives the root
	/// with every builtin field at its default value and every declared field set; the host then
	/// sets values and adds field sets made from templates.
	/// </summary>
	public class FieldSet : ClientUpload.IFieldSet, ServiceUpload.IFieldSet
	{
		private readonly List<TargetField> _fields = new List<TargetField>();
		private readonly List<FieldSet> _field_sets = new List<FieldSet>();

		public FieldSet(FieldSetDefinition definition) : this(definition, null, true)
		{
		}

		private FieldSet(FieldSetDefinition definition, FieldSet parent, bool is_builtin)
		{
			Definition = definition ?? throw new ArgumentNullException(nameof(definition));
			Parent = parent;
			IsBuiltin = is_builtin;

			Fields = new FieldsView<TargetField>(() => _fields, field => field.Name);
			BuiltinFields = new FieldsView<TargetField>(() => _fields.Where(field => field.IsBuiltin), field => field.Name);
			FieldSets = new FieldsView<FieldSet>(() => _field_sets, field_set => field_set.Name);
			BuiltinFieldSets = new FieldsView<FieldSet>(() => _field_sets.Where(field_set => field_set.IsBuiltin), field_set => field_set.Name);

			foreach (var field in definition.Fields)
			{
				_fields.Add(new TargetField(field.Name, field.DefaultValue, true));
			}

			foreach (var child in definition.FieldSets)
			{
				_field_sets.Add(new FieldSet(child, this, true));
			}
		}

		public string Name => Definition.Name;

		public bool IsIgnored { get; set; }

		/// <summary>
		/// True for field sets the definition declares, false for those the host added.
		/// </summary>
		public bool IsBuiltin { get; }

		public FieldSet Parent { get; }

		public FieldSet Root => Parent == null ? this : Parent.Root;

		public FieldSetDefinition Definition { get; }

		public FieldsView<TargetField> Fields { get; }

		public FieldsView<TargetField> BuiltinFields { get; }

		public FieldsView<FieldSet> FieldSets { get; }

		public FieldsView<FieldSet> BuiltinFieldSets { get; }

		/// <summary>
		/// Sets a field's value; a name the definition does not declare adds a custom field.
		/// </summary>
		public TargetField SetValue(string name, string value)
		{
			var field = Fields.Find(name);
			if (field == null)
			{
				field = new TargetField(name, value, false);
				_fields.Add(field);
			}

			field.Value = value;
			return field;
		}

		/// <summary>
		/// Adds a field set made from one of this set's templates (e.g. "Line Item 2" from "Line
		/// Item"); a field set that already has the name is returned as it is.
		/// </summary>
		public FieldSet AddFieldSet(string name, string template_name)
		{
			var existing = FieldSets.Find(name);
			if (existing != null)
			{
				return existing;
			}

			var template = Definition.Templates.Find(template_name) ?? throw new KeyNotFoundException($"Field set '{Name}' has no template '{template_name}'");
			var field_set = new FieldSet(FieldSetDefinition.FromTemplate(name, template, template.ValueRequired), this, false);

			_field_sets.Add(field_set);
			return field_set;
		}

		public override string ToString()
		{
			return Name;
		}

		ClientUpload.IFieldSet ClientUpload.IFieldSet.Parent => Parent;

		ClientUpload.IFieldSet ClientUpload.IFieldSet.Root => Root;

		ClientData.IReadOnlyFieldDefinitionObject ClientUpload.IFieldSet.Definition => Definition;

		ClientUpload.IFieldsView<ClientUpload.ITargetField> ClientUpload.IFieldSet.Fields => Fields;

		ClientUpload.IFieldsView<ClientUpload.ITargetField> ClientUpload.IFieldSet.BuiltinFields => BuiltinFields;

		ClientUpload.IFieldsView<ClientUpload.IFieldSet> ClientUpload.IFieldSet.FieldSets => FieldSets;

		ClientUpload.IFieldsView<ClientUpload.IFieldSet> ClientUpload.IFieldSet.BuiltinFieldSets => BuiltinFieldSets;

		ServiceUpload.IReadOnlyFieldDefinitionObject ServiceUpload.IFieldSet.Definition => Definition;

		ServiceUpload.IFieldsView<ServiceUpload.ITargetField> ServiceUpload.IFieldSet.Fields => Fields;

		ServiceUpload.IFieldsView<ServiceUpload.ITargetField> ServiceUpload.IFieldSet.BuiltinFields => BuiltinFields;

		ServiceUpload.IFieldsView<ServiceUpload.IFieldSet> ServiceUpload.IFieldSet.FieldSets => FieldSets;

		ServiceUpload.IFieldsView<ServiceUpload.IFieldSet> ServiceUpload.IFieldSet.BuiltinFieldSets => BuiltinFieldSets;
	}
}
