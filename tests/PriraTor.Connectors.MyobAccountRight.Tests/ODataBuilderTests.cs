/*
 * Checks the text that the OData query and filter builders produce. For the query builder, that is
 * the order of its options; for the filter builder, it is quoting and literal formatting under a
 * culture with a comma decimal separator, plus grouping and string functions. Each test writes
 * pieces in sequence and compares the builder's Text with the expected string.
 */
using System;
using System.Globalization;
using PriraTor.Connectors.MyobAccountRight.OData;
using Xunit;

namespace PriraTor.Connectors.MyobAccountRight.Tests
{
	public class ODataBuilderTests
	{
		[Fact]
		public void QueryTextKeepsOptionOrderAndLeavesOutEmptyOptions()
		{
			var query = new ODataQueryBuilder();
			Assert.Equal("", query.Text);

			query.Filter.WritePropertyComparison("Name", LogicalOperators.Equal, "A");
			query.OrderBy("Name", false);
			query.Top(10);
			// Options come out as $top, $orderby, $filter whatever order they were set in; OrderBy
			// with false writes desc.
			Assert.Equal("$top=10&$orderby=Name desc&$filter=Name eq 'A'", query.Text);

			// A skip of zero is still written, ahead of $top, while a negative top throws.
			query.Skip(0);
			Assert.Equal("$skip=0&$top=10&$orderby=Name desc&$filter=Name eq 'A'", query.ToString());
			Assert.Throws<Exception>(() => query.Top(-1));
		}

		[Fact]
		public void FilterEscapesQuotesAndTypesLiteralsWithAPointInAnyCulture()
		{
			var culture = CultureInfo.CurrentCulture;
			// The de-DE culture writes 12.5 as 12,5, so the points expected below show that
			// literals are formatted without regard to the current culture; the culture is
			// restored before asserting.
			CultureInfo.CurrentCulture = new CultureInfo("de-DE");
			var filter = new ODataFilterBuilder();
			filter.WriteValue("O'Brien");
			filter.WriteLogicalOperator(LogicalOperators.NotEqual);
			filter.WriteValue(12.5m);
			filter.WriteLogicalOperator(LogicalOperators.GreaterThanOrEqual);
			filter.WriteValue((object)1.5d);
			filter.WriteLogicalOperator(LogicalOperators.LessThan);
			filter.WriteValue(new Guid("0b5f6a3e-1b2c-4d5e-8f90-123456789abc"));
			filter.WriteLogicalOperator(LogicalOperators.LessThanOrEqual);
			filter.WriteValue((object)new DateTime(2024, 3, 1, 9, 30, 45));
			filter.WriteLogicalOperator(LogicalOperators.Or);
			filter.WriteValue((object)null);
			CultureInfo.CurrentCulture = culture;

			// The DateTime literal keeps hours and minutes only, so 9:30:45 becomes 09:30.
			Assert.Equal("$filter='O''Brien' ne 12.5M ge 1.5d lt guid'0b5f6a3e-1b2c-4d5e-8f90-123456789abc'"
				+ " le datetime'2024-03-01T09:30' or null", filter.Text);
			Assert.Throws<ArgumentException>(() => filter.WriteValue((object)1.5f));
		}

		[Fact]
		public void FilterWritesGroupsAndFunctions()
		{
			var filter = new ODataFilterBuilder();
			Assert.Equal("", filter.Text);

			filter.WriteStartGroup();
			filter.WriteSubstringOf(ODataFilterBuilder.WritePropertyToLower("Name"), "o'b");
			filter.WriteLogicalOperator(LogicalOperators.And);
			filter.WriteLogicalOperator(LogicalOperators.Not);
			filter.WriteStartsWith("DisplayID", "1-");
			filter.WriteEndGroup();
			filter.WriteLogicalOperator(LogicalOperators.Or);
			filter.WriteEndsWith(ODataFilterBuilder.WritePropertyToUpper("Code"), null);

			// Not brings its own leading space, hence the two spaces after 'and'; a null endswith
			// argument is written as ''.
			Assert.Equal("$filter=(substringof('o''b', tolower(Name)) and  not startswith(DisplayID, '1-')) or endswith(toupper(Code), '')",
				filter.Text);
		}
	}
}
