// https://stackoverflow.com/questions/18815897/exchange-web-services-upload-message-as-eml
using log4net;
using EloixClient.IndexServer;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using Microsoft.Exchange.WebServices.Data;
using Belveza;

namespace Belveza.Runtime.Wrappers.ExchangeWS.ExportImport.Import
{
    /// <summary>
    /// Copies a tree of ELO folders into an Exchange mailbox: each .eml document below the source
    /// folder is downloaded from ELO and saved as a message in the Exchange folder whose path
    /// mirrors its ELO folder. Progress is recorded by GUID in upload.ok.txt in the working
    /// directory, so a rerun skips mails already copied and retries those that failed.
    /// </summary>
    public class EWSMailUploader : EWSMailBase
    {

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Same object the base class receives, kept with its concrete type so the uploader-only
        /// settings SourceObjectId, TargetFolderPath and MaxElements can be read.
        /// </summary>
        private EWSMailUploaderConfig config = null;

        // ELO-Ids der hochgeladenen Objekte
        private string uploadOKFile = "upload.ok.txt";

        // ELO-Ids der fehlerhaft hochgeladenen Objekte
        private string uploadErrFile = "upload.err.txt";

        // bereits hochgeladene Dateien
        private List<String> uploadOKList = new List<string>();

        // WebClient für Download der Emails
        private WebClient webClient = new WebClient();

        public EWSMailUploader(EWSMailUploaderConfig config) : base(config)
        {
            this.config = config;
        }

        /// <summary>
        /// Sends log output to the console at Debug level and above, with the level padded to five
        /// characters and the thread name in brackets; each call adds another appender to the root
        /// logger, so calling it twice duplicates every line.
        /// </summary>
        public static void installConsoleAppender()
        {
            var appender = new log4net.Appender.ConsoleAppender();
            var layout = new log4net.Layout.PatternLayout("%-5p [%t]: %m%n");
            // log4net needs ActivateOptions after the properties are set and before the layout or
            // appender is used.
            layout.ActivateOptions();
            appender.Layout = layout;
            appender.Threshold = log4net.Core.Level.Debug;
            appender.ActivateOptions();
            log4net.Config.BasicConfigurator.Configure(appender);
        }

        /// <summary>
        /// Entry point: opens the Exchange side through init, loads the resume list, logs in to the
        /// ELO IndexServer and starts the recursive copy at SourceObjectId; every failure ends up
        /// on stderr instead of propagating to the caller.
        /// </summary>
        public void upload()
        {

            // alle Exchange-Verbindungen aufbauen
            try
            {
                // Without the Exchange connection nothing can be saved, so the run stops here
                // before ELO is contacted.
                this.init();
            }
            catch (System.Exception e)
            {
                System.Console.Error.WriteLine("ERROR: Cannot establish EWS connection: " + e.ToString());
                return;
            }

            // ELO-Ids der bereits hochgeladenen E-Mails
            if (System.IO.File.Exists(uploadOKFile))
            {
                // GUIDs from earlier runs; uploadELOFolder skips any email whose GUID is in this
                // list.
                uploadOKList.AddRange(System.IO.File.ReadAllLines(uploadOKFile));
            }

            // With no IndexServer URL only an error is logged and nothing is copied.
            if (config.getIxUrl() == null || config.getIxUrl().Length == 0)
            {
                if (log.IsErrorEnabled) log.Error("IndexServer URL is empty");
            }
            else
            {
                // Exchange-ELO-Verbindung
                IXConnFactory factory = null;
                IXConnection connect = null;
                try
                {
                    // Machinename, Password für IXConnection
                    var machine = System.Environment.MachineName;
                    var password = config.getIxPass();

                    // Create an IXConnection using an IXConnFactory.
                    factory = new IXConnFactory(config.getIxUrl(), "SYLERIX EWS MailUploader", "1.0");
                    // SSO logs in as the current Windows account; otherwise the configured user
                    // and password are used, with the machine name as the computer name.
                    if (config.isSSO())
                        connect = factory.CreateSso(System.Environment.MachineName);
                    else
                        connect = factory.Create(config.getIxUser(), password, machine, null);

                    Console.WriteLine("Connection to ELO has been successful.");

                    // ELO-Folder rekursiv hochladen
                    this.uploadELOFolder(config.SourceObjectId, config.TargetFolderPath, connect);
                }
                catch (Exception e)
                {
                    System.Console.Error.WriteLine("ERROR: " + e.ToString());
                }
                finally
                {
                    // Runs on success and on failure, so the ELO session is logged out and the
                    // factory released even when the copy throws.
                    if (connect != null) connect.Logout();
                    if (factory != null) factory.Done();
                }
            }
        }

        /// <summary>
        /// Lists the children of one ELO folder, saves its emails into outlookTargetPath and then
        /// recurses into each subfolder, so a folder's mails are always handled before its
        /// subfolders.
        /// </summary>
        public void uploadELOFolder(
            string eloFolderId,
            string outlookTargetPath,
            EloixClient.IndexServer.IXConnection conn,
            string subPath = "")
        {

            // wenn die Id mit Umbruch beginnt, die Guid ermitteln
            if (eloFolderId.StartsWith("¶") || eloFolderId.StartsWith("/"))
            {
                // Guid ermitteln
                Sord arcSord = conn.Ix.checkoutSord("ARCPATH:" + eloFolderId, SordC.mbOnlyGuid, EloixClient.IndexServer.LockC.NO);
                // An archive path beginning with ¶ or / is turned into the folder's GUID;
                // recursive calls pass GUIDs, so this lookup only happens for the starting folder.
                eloFolderId = arcSord.guid;
            }

            // Ordnerlisten
            List<Sord> folders = new List<Sord>();
            List<Sord> emailFiles = new List<Sord>();

            // Ordner durchsuchen
            FindOptions opt;
            FindChildren findChildren;
            FindInfo findInfo;

            opt = new FindOptions();
            findChildren = new FindChildren();
            findInfo = new FindInfo();
            findInfo.findChildren = findChildren;
            findInfo.findOptions = opt;

            findChildren.parentId = eloFolderId;
            // Restricts the search to objects whose main parent is this folder, so each object is
            // listed under only that folder.
            findChildren.mainParent = true;
            // Caps the number of children the search returns; MaxElements defaults to 50000 and
            // can be changed with the max switch.
            opt.totalCount = (int)config.MaxElements;

            // Page size for findFirstSords and each findNextSords call.
            int FIND_NEXT_COUNT = 10;
            SordZ sordZ = new SordZ(SordC.mbLean.bset | 18014398509481984L);

            // Ergebnis der Suche
            FindResult res = conn.Ix.findFirstSords(findInfo, FIND_NEXT_COUNT, sordZ);

            //Schleifenzaehler
            int schleifenzaehler = 0;
            // Pages through the result set until the server reports no more results;
            // schleifenzaehler is the index of the next child to fetch.
            while (true)
            {
                //Ergebnisse auswerten
                if (res.sords != null)
                {
                    foreach (Sord sord in res.sords)
                    {
                        // Type values up to 253 are collected as folders for recursion; anything
                        // higher is a document and is kept only if its current version is an .eml
                        // file.
                        if (sord.type <= 253)
                        {
                            // Normale Ordner
                            folders.Add(sord);
                        }
                        else
                        {
                            // Dokumente mit Dateiversion
                            if (sord.docVersion != null)
                            {
                                String fileExt = sord.docVersion.ext.ToLower();
                                // The extension is compared after lower-casing, with or without a
                                // leading dot, so "EML" and ".eml" both qualify.
                                if (fileExt == "eml" || fileExt == ".eml")
                                {
                                    emailFiles.Add(sord);
                                }
                            }
                        }
                    }
                    // With pages of 10, after two full pages schleifenzaehler is 20, so the next
                    // findNextSords starts at the 21st child.
                    schleifenzaehler += res.sords.Length;
                }

                // haben wir alle Ergebnisse oder müssen wir noch welche holen ?
                if (!res.moreResults)
                {
                    break;
                }

                // weitere Ergebnisse holen
                res = conn.Ix.findNextSords(res.searchId, schleifenzaehler, FIND_NEXT_COUNT, sordZ);
            }

            // Suche beenden
            conn.Ix.findClose(res.searchId);


            // EMails ins Zielpostfach uploaden 
            Mailbox targetFolderMailbox = null;
            // wenn eine Mailbox-Adresse angegeben wurde, diese Mailbox verwenden
            if (config.getMailboxAddress() != null)
            {
                // A configured address makes the target folder be resolved in that mailbox;
                // otherwise null is passed to resolveFolder and the log names the configured user.
                if (log.IsInfoEnabled) log.Info("Processing mailbox " + config.getMailboxAddress());
                targetFolderMailbox = new Mailbox();
                targetFolderMailbox.Address = config.getMailboxAddress();
            }
            else
            {
                if (log.IsInfoEnabled) log.Info("Processing mailbox " + config.getUserName());
            }


            // Zielordner Id ermitteln
            FolderId targetFolderId = this.resolveFolder(outlookTargetPath, targetFolderMailbox, true);

            // Each email is handled in its own try block, so a failing mail is logged to
            // upload.err.txt and the loop moves on.
            foreach (Sord email in emailFiles)
            {
                try
                {

                    // Mail noch nicht hochgeladen?
                    if (!uploadOKList.Contains(email.guid))
                    {
                        if (log.IsInfoEnabled) log.InfoFormat("Processing e-mail " + email.name + " (" + email.guid + ")");

                        // Mail uploaden
                        this.uploadELOEmail(email, targetFolderId, conn);

                        // Guid in OkFile eintragen
                        uploadOKList.Add(email.guid);
                        // GUIDs are written with a leading line break only when the file already
                        // exists, giving one GUID per line with no trailing newline, which
                        // ReadAllLines reads back cleanly.
                        if (System.IO.File.Exists(uploadOKFile)) System.IO.File.AppendAllText(uploadOKFile, "\r\n" + email.guid);
                        else System.IO.File.WriteAllText(uploadOKFile, email.guid);
                    }
                }
                catch (Exception ex)
                {
                    // The GUID is not added to the OK list on failure, so the next run retries
                    // this mail.
                    string err = email.guid + " --> " + ex.Message;
                    if (System.IO.File.Exists(uploadErrFile)) System.IO.File.AppendAllText(uploadErrFile, "\r\n" + err);
                    else System.IO.File.WriteAllText(uploadErrFile, err);
                }
            }

            // Unterordner anlegen und hochladen
            foreach (Sord folder in folders)
            {
                // hochladen
                this.uploadELOFolder(folder.guid, outlookTargetPath + "/" + folder.name, conn);
            }

        }

        /*
         * upload the content of the eml document
         */

        public void uploadELOEmail(
            Sord sord,
            FolderId targetFolderId,
            EloixClient.IndexServer.IXConnection ixConn)
        {
            // Downloads one ELO .eml document through a temporary file and saves its raw MIME
            // content as a new message in targetFolderId.
            EmailMessage mail = new EmailMessage(this.service);

            // content of file
            byte[] rawContent = null;

            // TMP folder of operating system
            string tmpPath = System.Environment.GetEnvironmentVariable("TMP");

            // temp file
            string tmpFile = Path.Combine(tmpPath, sord.guid) + ".eml";

            // The temp file is named after the GUID and removed in finally, whether the download
            // or save succeeds or throws.
            try
            {
                // Leider müssen wir die Sord erneut holen, sonst ist die url immer null
                sord = ixConn.Ix.checkoutSord(
                    sord.guid,
                    SordC.mbMinDocVersion,
                    EloixClient.IndexServer.LockC.NO);

                // download the file from ELO
                string url = sord.docVersion.url;
                // The shared WebClient is reused for every download; the file is written to disk
                // first and then read back whole into memory.
                webClient.DownloadFile(url, tmpFile);
                rawContent = File.ReadAllBytes(tmpFile);

                // upload to Exchange
                mail.MimeContent = new MimeContent("UTF-8", rawContent);

                // PR_MESSAGE_FLAGS 3591 set to read (not a draft)
                ExtendedPropertyDefinition messageFlags = new ExtendedPropertyDefinition(3591, MapiPropertyType.Integer);
                // A value of exactly 1 sets only the read bit and leaves the unsent bit clear,
                // which is what keeps the saved item from appearing as a draft.
                mail.SetExtendedProperty(messageFlags, 1);

                // save in the target folder
                mail.Save(targetFolderId);
            }
            finally
            {
                // delete temp file
                if (File.Exists(tmpFile))
                    File.Delete(tmpFile);
            }
        }

    }
}
