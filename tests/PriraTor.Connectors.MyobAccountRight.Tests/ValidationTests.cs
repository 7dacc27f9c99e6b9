/*
 * Checks the client connector's validation action, of which exactly one is registered. Each case
 * sets up a supplier lookup whose query holds the <<F1>> placeholder, puts the field value on the
 * context, and validates that value. It then compares the result, the validity flag and the error
 * list.
 */
using System.Collections.Generic;
using System.Linq;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Hosting;
using Xunit;

namespace PriraTor.Connectors.MyobAccountRight.Tests
{
	public class ValidationTests
	{
		/// <summary>
		/// The lookup's filter, with &lt;&lt;F1&gt;&gt; from the document, decides validity as the
		/// mode says; a filter left blank is refused.
		/// </summary>
		[Theory]
		[InlineData("Success When Exists", "SUP002", "Success", true)]
		[InlineData("Success When Exists", "SUP009", "Success", false)]
		[InlineData("Fail When Exists", "SUP002", "Success", false)]
		[InlineData("Fail When Exists", "SUP009", "Success", true)]
		[InlineData("Success When Exists", "", "Error", false)]
		public void SupplierLookupDecidesValidity(string mode, string field_value, string expected_result, bool expected_valid)
		{
			var actions = ClientHost.Start(out _, out var context, out var connection);
			var validation = (IValidation)actions.Find<IValidation>().Single().Create();
			var settings = new HostSettings();
			Assert.True(validation.SettingDefinitions(context, settings));
			settings.SetValue("LookupMode", "Select Supplier");
			settings.SetValue("ValidationMode", mode);
			// With a blank value the query is just the placeholder, so after substitution it is
			// blank, and the action returns Error with one message.
			settings.SetValue("LookupQuery", field_value == "" ? "<<F1>>" : "DisplayID eq '<<F1>>'");
			// The action takes the placeholder's value from the context. SUP002 exists and SUP009
			// does not, so swapping the mode swaps whether the value is valid.
			context.Placeholders["F1"] = field_value;
			var errors = new List<string>();

			var result = validation.ValidateValues(context, connection, settings, new[] { field_value }, errors, out bool is_valid);

			Assert.Equal(expected_result, result.ToString());
			Assert.Equal(expected_valid, is_valid);
			Assert.Equal(field_value == "" ? new[] { "Validation lookup must not be blank" } : new string[0], errors);
		}
	}
}
