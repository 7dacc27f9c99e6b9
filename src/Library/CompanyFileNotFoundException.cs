/*
 * Exception raised when no company file matches a selector's id or name.
 */
using System;

namespace PriraTor.Connectors.MyobAccountRight.Library
{
    internal class CompanyFileNotFoundException : Exception
    {
        public CompanyFileNotFoundException(string description) : base($"Could not find company file {description}")
        {
        }
    }
}
