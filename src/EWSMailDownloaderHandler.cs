/*
 * Declares a callback contract whose single method receives an EWSMailDownloaderContext to
 * process.
 */
using log4net;
using EloixClient.IndexServer;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Exchange.WebServices.Data;

namespace Belveza.Runtime.Wrappers.ExchangeWS.ExportImport
{
    public interface EWSMailDownloaderHandler
    {
        void handleItem(EWSMailDownloaderContext ctx);
    }
}
