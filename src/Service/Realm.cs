namespace PriraTor.Connectors.MyobAccountRight.Service
{
    /// <summary>
    /// Where a search looks for its records. Its text is the id of the search type.
    /// </summary>
    internal enum Realm
    {
        CompanyFile
    }
}
