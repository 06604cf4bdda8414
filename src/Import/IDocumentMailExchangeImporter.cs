namespace Belveza.Runtime.Wrappers.ExchangeWS.ExportImport.Import
{
    /// <summary>
    /// Named by EWSMailExporter's using directive; it has no members.
    /// </summary>
    public interface IDocumentMailExchangeImporter
    {
    }
}
