using Microsoft.Exchange.WebServices.Data;

namespace Belveza.Runtime.Wrappers.ExchangeWS.ExportImport
{
    /// <summary>
    /// Property sets shared by the export code.
    /// </summary>
    public static class ExchangePropertySet
    {
        /// <summary>
        /// Id, display name and item count of a folder.
        /// </summary>
        public static readonly PropertySet FolderNameIdCount = new PropertySet(BasePropertySet.IdOnly) { FolderSchema.DisplayName, FolderSchema.TotalCount };
    }
}
