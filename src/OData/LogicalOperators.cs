namespace PriraTor.Connectors.MyobAccountRight.OData
{
#pragma warning disable 1591
	/// <summary>
	/// The operators that ODataFilterBuilder writes between the parts of a filter.
	/// </summary>
	enum LogicalOperators
	{
		And,
		Or,
		Not,
		Equal,
		NotEqual,
		GreaterThan,
		GreaterThanOrEqual,
		LessThan,
		LessThanOrEqual
	}
}
