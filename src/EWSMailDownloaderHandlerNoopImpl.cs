/*
 * Handler whose handleItem does nothing; the session falls back to it when given no handler.
 */
namespace Belveza.Runtime.Wrappers.ExchangeWS.ExportImport
{
    public class EWSMailDownloaderHandlerNoopImpl : EWSMailDownloaderHandler
    {
        public void handleItem(EWSMailDownloaderContext ctx)
        {
            
        }
    }
}
