/*
 * Parses upload target fields named like "Line[n]: Field" into a line number, a bare field name
 * and the field's value. IsLineField and SplitName share one regex, so they agree on which names
 * count as line fields.
 */
using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using PriraTor.Connectors.Sdk.Common;
using System.Text.RegularExpressions;

namespace PriraTor.Connectors.MyobAccountRight.Shared.Upload
{
    internal class LineUploadField
    {
        /// <summary>
        /// Case-insensitive, and spaces after the colon are optional: "line[3]: Tax Code" gives
        /// line "3" and name "Tax Code".
        /// </summary>
        private static readonly Regex _lineFieldNameRegex = new Regex(@"^Line(\[(?<line>[0-9]+)\])?: *(?<name>.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public LineUploadField(ITargetField field)
        {
            SplitName(field.Name, out int line_number, out string line_field);
            this.LineNo = line_number;
            this.Name = line_field;
            this.Value = field.Value;
        }

        public int LineNo { get; }

        public string Name { get; }

        public string Value { get; }

        public static bool IsLineField(ITargetField field)
        {
            return IsLineField(field.Name);
        }

        public static bool IsLineField(string field_name)
        {
            return _lineFieldNameRegex.IsMatch(field_name);
        }

        public static void SplitName(string field_name, out int line_number, out string line_field)
        {
            Match match = _lineFieldNameRegex.Match(field_name);
            string line = match.Groups["line"]?.Value;
            // "Line: Total" leaves the line group empty, and the converter is then called with 1
            // as its fallback argument.
            line_number = StringConverter.ForceConvertToInteger(line, 1);
            // A name that does not match gives an empty Name and does not throw.
            line_field = match.Groups["name"].Value;
        }
    }
}
