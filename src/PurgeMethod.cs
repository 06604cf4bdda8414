/*
 * Enumerates purge methods; Tag is its single member and therefore also the default value.
 */
using log4net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Mail;
using Belveza;
using System.Security.Policy;
using Microsoft.Exchange.WebServices;
using Microsoft.Exchange.WebServices.Data;

namespace Belveza.Runtime.Wrappers.ExchangeWS.ExportImport
{
    public enum PurgeMethod {
        Tag 
    }
}
