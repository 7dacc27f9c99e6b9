/*
 * Implements a lookup action shared by every entity type. It declares four text settings. On a
 * lookup it gets an API client, builds an OData query from the filter and the result limit, and
 * has the subclass fetch entities. Each entity becomes a LookupValue, filled in from the two
 * {Property} format strings, and the list is sorted by display name. Client errors are returned as
 * their status, and exceptions are logged and returned as Failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PriraTor.Connectors.MyobAccountRight.Library;
using PriraTor.Connectors.MyobAccountRight.OData;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Extensions;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Actions.Lookup;
using PriraTor.Connectors.Sdk.Service.Authorisation;

namespace PriraTor.Connectors.MyobAccountRight.Service.Actions
{
	/// <summary>
	/// TEntity is read only by property name through GetPropertyValue, so the base puts no
	/// constraint on it.
	/// </summary>
	abstract internal class LookupProviderBase<TEntity> : ILookup
	{
		#region Private Constants

		/// <summary>
		/// These are setting keys; SettingDefinitions registers them and LookupValuesAsync reads
		/// them back by the same names, so the two must stay in step.
		/// </summary>
		const String LOOKUP_FILTER = "LookupFilter";
		const String DISPLAY_VALUE_FORMAT = "DisplayValueFormat";
		const String OUTPUT_VALUE_FORMAT = "OutputValueFormat";
		const String MAX_RESULTS = "MaxResults";

		#endregion


		#region Private Properties

		/// <summary>
		/// Set once by the constructor, and used on each lookup to get or create the API client.
		/// </summary>
		Connector Connector
		{
			get;
		}

		#endregion


		#region Constructor

		public LookupProviderBase ( Connector connector )
		{
			Connector = connector;
		}

		#endregion



		#region Abstract

		/// <summary>
		/// Subclasses run the text of odata_builder against their own endpoint; fetch_all_pages is
		/// true only when Max Results is zero or less.
		/// </summary>
		abstract protected IEnumerable<TEntity> LookupItems ( ApiClient connection, ODataQueryBuilder odata_builder, Boolean fetch_all_pages );

		#endregion



		#region ILookup

		/// <summary>
		/// Declares the lookup settings with their defaults: display {Name}, output {UID}, no
		/// filter, at most 200 results.
		/// </summary>
		public Boolean SettingDefinitions ( IContext context, ISettings lookup_settings )
		{
			lookup_settings.AddTextSetting ( LOOKUP_FILTER, "Lookup Filter", "Specify an ODATA filter string to be used to find an object of the specified lookup type. The following query can be used to lookup a supplier by ABN: \"BuyingDetails/ABN eq '{{ABN}}'\".", TextBoxValidations.None, "" );

			lookup_settings.AddTextSetting ( DISPLAY_VALUE_FORMAT, "Display Value Format", "Specify the format to use for the display value returned from the selected item (ie. \"AccNo:{Number}\")", TextBoxValidations.None, "{Name}" );

			lookup_settings.AddTextSetting ( OUTPUT_VALUE_FORMAT, "Output Value Format", "Specify the format to use for the output value returned from the selected item (ie. \"{UID}\")", TextBoxValidations.None, "{UID}" );

			lookup_settings.AddTextSetting ( MAX_RESULTS, "Max Results", "Specify the maximum number of results that the lookup can return", TextBoxValidations.Integer, "200" );

			return true;
		}


		/// <summary>
		/// Creates the client before reading any settings, so a failed connection returns before a
		/// query is built or sent.
		/// </summary>
		async public System.Threading.Tasks.Task<LookupValuesResult> LookupValuesAsync ( IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings lookup_settings, System.Threading.CancellationToken cancellation_token )
		{
			try
			{
				// Create API client
				StatusCodes status = Connector.GetOrCreateClient ( context, connection_settings, client_authorisation, out ApiClient connection, out var authorise_required, out var error_message );

				// Passes on the connector's status and message unchanged, together with whether
				// interactive authorisation is needed.
				if ( status != StatusCodes.Success )
				{
					return new LookupValuesResult ( status, error_message ) {
						InteractiveAuthorisationRequired = authorise_required
					};
				}

				String filter = lookup_settings [ LOOKUP_FILTER ].Value;
				String display_format = lookup_settings [ DISPLAY_VALUE_FORMAT ].Value;
				String output_format = lookup_settings [ OUTPUT_VALUE_FORMAT ].Value;
				// 200 is the fallback passed to ValueAsInt32; a value of 0 or below chooses the
				// all-pages branch.
				Int32 max_results = lookup_settings [ MAX_RESULTS ].ValueAsInt32 ( 200 );

				// Build query
				var odata_builder = new ODataQueryBuilder ();

				// Add the lookup filter
				odata_builder.Filter.Write ( filter );

				// If no max value specified, return all results from all pages (fetch_all_pages == true)
				IEnumerable<TEntity> items = null;

				// For example, Max Results 50 adds Top(50) and fetches with fetch_all_pages false,
				// while 0 skips Top and asks for every page.
				if ( max_results > 0 )
				{
					odata_builder.Top ( max_results );

					context.LogDebugMessage ( LogLevel.Enhanced, $"Looking up {typeof ( TEntity ).Name} items: Filter={filter}" );

					items = LookupItems ( connection, odata_builder, false );
				}
				else
				{
					context.LogDebugMessage ( LogLevel.Enhanced, $"Looking up {typeof ( TEntity ).Name} items (all pages): Filter={filter}" );

					items = LookupItems ( connection, odata_builder, true );
				}

				context.LogDebugMessage ( LogLevel.Enhanced, $"Lookup returned {items.NonNull ().Count ()} result(s)" );

				// Each entity is formatted once with each format string, and the list is then
				// sorted by display name using the default string comparison, not kept in API
				// order.
				List<LookupValue> lookup_values = items.NonNull ()
					.Select<TEntity, LookupValue> ( ( TEntity item ) =>
					{
						return new LookupValue {
							Name = ReplaceValueFormatPlaceholders ( context, display_format, item ),
							Value = ReplaceValueFormatPlaceholders ( context, output_format, item ),
						};
					} )
					.OrderBy ( lookup_value => lookup_value.Name )
					.ToList ();

				return new LookupValuesResult ( StatusCodes.Success, lookup_values );
			}
			catch ( Exception ex )
			{
				// An exception from client creation, the fetch or the formatting is logged and
				// turned into a Failed result carrying its message.
				context.LogException ( LogLevel.Standard, ex );

				return new LookupValuesResult ( StatusCodes.Failed, $"LookupValuesAsync Ex: {ex.Message}" );
			}
		}

		#endregion


		#region Private


		/// <summary>
		/// Replace any valid object property name placeholders ({PropertyName}) in the value_format string with corresponding value from the query object.
		/// 
		/// Ie. if the value_format string is "Name: {DisplayName}" and the query object has a DisplayName property, then the returned value will be
		/// "Name: " with the query object's DisplayName value appended
		/// </summary>
		static private string ReplaceValueFormatPlaceholders ( IContext context, string value_format, object query_object )
		{
			// Group 1 is the text between the braces, and it is used as the property path.
			MatchEvaluator match_evaluator = ( Match match ) =>
			{
				return GetObjectPropertyValueString ( context, query_object, match.Groups [ 1 ].Value );
			};

			// The pattern needs at least one non-brace character, so "{}" is left as is;
			// "AccNo:{Number}" with an item whose Number is "1-1000" gives "AccNo:1-1000".
			return Regex.Replace ( value_format.NonNull (), @"\{([^\}]+)\}", match_evaluator, RegexOptions.IgnoreCase );
		}


		/// <summary>
		/// Get the property value (converted to a string) of the input object
		/// </summary>
		static private string GetObjectPropertyValueString ( IContext context, object input_object, string property_name )
		{
			// Return the value of the named property of the input object.
			object value = null;

			// A property lookup that fails is logged and treated as null, so one bad placeholder
			// doesn't fail the whole lookup.
			try
			{
				// Find any complex property (ie. "Contact/UID")
				value = CommonFunctions.GetPropertyValue ( input_object, property_name, new char [] { '/' } );
			}
			catch ( Exception ex )
			{
				context.LogException ( LogLevel.Standard, ex );
			}

			if ( value == null )
				return null;

			return value.ToString ();
		}


		#endregion
	}
}
