/*
 * Declares the type names and the text length limit used to describe upload fields, plus arrays
 * that group those names.
 */
namespace PriraTor.Connectors.MyobAccountRight.Shared.Upload
{
    public static class UploadFieldTypes
    {
        public const string Boolean = "Boolean";

        public const string Currency = "Currency";

        public const string Date = "Date";

        public const string Decimal = "Decimal";

        public const string Integer = "Integer";

        public const string String = "String";

        /// <summary>
        /// The maximum length of a text field that the upload declares as 255 characters long.
        /// </summary>
        public const int STRING_MAX_LENGTH_255 = 255;

        /// <summary>
        /// Each property builds a new array on every access, so a caller that changes one does not
        /// alter what later callers get.
        /// </summary>
        public static string[] BooleanTypes => new string[] { Boolean };

        public static string[] StringTypes => new string[] { String };

        public static string[] CurrencyTypes => new string[] { Currency };

        public static string[] DateTypes => new string[] { Date };

        public static string[] DecimalTypes => new string[] { Decimal };

        public static string[] IntegerTypes => new string[] { Integer };

        /// <summary>
        /// Lists all six type names, with String first.
        /// </summary>
        public static string[] CommonTypes => new string[] { String, Boolean, Currency, Date, Decimal, Integer };

    }
}
