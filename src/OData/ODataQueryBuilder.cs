/*
 * Collects $skip, $top, $orderby and the owned filter builder's $filter into one OData query
 * string. Each option is stored as finished text, and a later call to the same option replaces the
 * earlier one.
 */
using System;
using PriraTor.Connectors.Sdk.Common;

namespace PriraTor.Connectors.MyobAccountRight.OData
{
#pragma warning disable 1591
	class ODataQueryBuilder
	{
		private readonly ODataFilterBuilder _filterBuilder;
		private string _skipExpression = "";
		private string _topExpression = "";
		private string _orderByExpression = "";

		internal ODataQueryBuilder()
		{
			_filterBuilder = new ODataFilterBuilder();
		}

		/// <summary>
		/// Zero is accepted; only negative counts throw.
		/// </summary>
		internal void Skip(int count)
		{
			if (count < 0)
			{
				throw new Exception("$skip query option requires a positive integer");
			}

			_skipExpression = string.Format("$skip={0}", count);
		}

		internal void Top(int count)
		{
			if (count < 0)
			{
				throw new Exception("$top query option requires a positive integer");
			}

			_topExpression = string.Format("$top={0}", count);
		}

		internal void OrderBy(string property, bool ascending)
		{
			var direction = (ascending ? "asc" : "desc");
			OrderBy(property + " " + direction);
		}

		/// <summary>
		/// The expression is stored without any checks.
		/// </summary>
		internal void OrderBy(string raw_expression)
		{
			_orderByExpression = "$orderby=" + raw_expression;
		}

		internal ODataFilterBuilder Filter
		{
			get
			{
				return _filterBuilder;
			}
		}

		/// <summary>
		/// Parts are joined in a fixed order with empty ones removed and no leading question mark.
		/// For example, Skip(20) and Top(10) with no filter give $skip=20&amp;$top=10.
		/// </summary>
		internal string Text
		{
			get
			{
				string[] parts = {_skipExpression, _topExpression, _orderByExpression, _filterBuilder.Text};
				return string.Join("&", ArrayUtil.RemoveEmptyValues(parts));
			}
		}

		public override string ToString()
		{
			return Text;
		}
	}
}
