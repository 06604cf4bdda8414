/*
 * Holds the mutable state of one mail download run: the configuration, the downloader and handler,
 * the resolved mailbox and folder ids, the index server connection, and running counters of items
 * and bytes. Callers fill the mailbox, folders and connection through setters after construction.
 * The counters grow through incDownloadItems and incTotalBytes until isDownloadLimitReached finds
 * one of them at or past its configured cap. The session also owns one exporter built around
 * itself, and hands out a script engine taken from its handler.
 */
using EloixClient.IndexServer;
using Jurassic;
using Microsoft.Exchange.WebServices.Data;
using System.Security.Cryptography.X509Certificates;

namespace Belveza.Runtime.Wrappers.ExchangeWS.ExportImport {
    public class EWSMailDownloadSession
    {
        private EWSMailDownloaderConfig config;
        private EWSMailDownloader downloader;
        private FolderId sourceFolderId;
        private FolderId moveFolderId;
        private Mailbox mailbox = null;
        private int downloadedItems = 0;
        private long downloadTotalBytes = 0;
        private IXConnection ixConnection;
        public ExtendedPropertyDefinition epdTag;
        public EWSMailDownloaderHandler handler;
        private EWSMailExporter exporter = null;

        public EWSMailDownloadSession(EWSMailDownloaderConfig config, EWSMailDownloader downloader = null, EWSMailDownloaderHandler handler = null)
        {
            this.config = config;
            this.downloader = downloader;
            this.handler = handler;
            // A null handler is replaced by the no-op one, so handler is never null after
            // construction and getScriptEngine can branch on its type.
            if (this.handler == null) this.handler = new EWSMailDownloaderHandlerNoopImpl();
            // The exporter receives this session only after config, downloader and handler have
            // been assigned.
            exporter = new EWSMailExporter(this);
        }

        public EWSMailDownloaderConfig getConfig()
        {
            return config;
        }


        public EWSMailExporter getMailExporter()
        {
            return exporter;
        }

        public EWSMailDownloader getDownloader()
        {
            return downloader;
        }

        public Mailbox getMailbox()
        {
            return mailbox;
        }

        public void setMailbox(Mailbox mailbox)
        {
            this.mailbox = mailbox;
        }

        public int getDownloadedItems()
        {
            return downloadedItems;
        }

        public void setDownloadedItems(int downloadedItems)
        {
            this.downloadedItems = downloadedItems;
        }

        public void incDownloadItems()
        {
            downloadedItems++;
        }

        public void incTotalBytes(long l)
        {
            downloadTotalBytes += l;
        }

        public bool isDownloadLimitReached()
        {
            bool download = false;
            var mi = config.getMaxItems();
            // A cap left null is skipped, and either cap met or exceeded ends the download. With
            // maxItems 5 and 5 items counted this returns true even when bytes are far below
            // maxBytes; with both caps null it always returns false.
            if ((mi.HasValue && downloadedItems >= mi.Value) ||
                (config.getMaxBytes().HasValue && downloadTotalBytes >= config.getMaxBytes().Value))
            {
                download = true;

            }
            return download;
        }

        public long getDownloadTotalBytes()
        {
            return downloadTotalBytes;
        }

        public void setDownloadTotalBytes(long downloadTotalBytes)
        {
            this.downloadTotalBytes = downloadTotalBytes;
        }

        public FolderId resolveFolder(string folderPath, bool create)
        {
            // Passes whatever mailbox is set at call time, which stays null until setMailbox is
            // called, and needs the downloader given to the constructor.
            return downloader.resolveFolder(folderPath, mailbox, create);
        }

        public FolderId getSourceFolderId()
        {
            return sourceFolderId;
        }

        public void setSourceFolderId(FolderId sourceFolderId)
        {
            this.sourceFolderId = sourceFolderId;
        }

        public FolderId getMoveFolderId()
        {
            return moveFolderId;
        }

        public void setMoveFolderId(FolderId moveFolderId)
        {
            this.moveFolderId = moveFolderId;
        }

        public IXConnection getIxConnection()
        {
            return ixConnection;
        }

        public void setIxConnection(IXConnection ixConnection)
        {
            this.ixConnection = ixConnection;
        }

        public ScriptEngine getScriptEngine()
        {
            // A no-op handler has no script, so a new empty engine is built on every call.
            // Otherwise the handler must be the JavaScript implementation for the cast to succeed,
            // and its engine, with the script already evaluated, is returned.
            if (handler is EWSMailDownloaderHandlerNoopImpl)
            {
                return new ScriptEngine();
            }
            else
            {
                return ((EWSMailDownloaderHandlerJavaScriptImpl)handler).ScriptEngine;
            }
        }
    }
}
