/*
 * Exports mails from an Exchange mailbox folder tree over EWS and, in a separate purge run,
 * soft-deletes mails that an index server search finds exactly once. A caller sets the config,
 * then calls download() or purge(). Each of these first runs init(), which builds the
 * ExchangeService, the script handler and the tag property, and then getDownloadSession(), which
 * resolves the source and move folders. The folder walkers page through each folder's mails and
 * recurse depth-first into subfolders. A script handler can skip whole folders, only their mails,
 * or single mails during purge, and the session's download limit can stop the walk early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Exchange.WebServices.Data;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using Jurassic;

namespace Belveza.Runtime.Wrappers.ExchangeWS.ExportImport {

   public class EWSUtils {
		/// <summary>
		/// Splits the string on "..." and parses each part as yyyyMMddHHmmss after right-padding it
		/// with zeros to 14 characters. A part of 8 digits gets six zeros, which puts its time at
		/// 00:00:00. A part shorter than 8 digits leaves the month or day as 00, and a part longer
		/// than 14 is not trimmed; ParseExact throws a FormatException in both cases, and also for
		/// an empty part.
		/// </summary>
		public static DateTime[] getDateRange(string str) {
			List<DateTime> res = new List<DateTime>();
			string[] arr = str.Split(new string[] { "..." }, StringSplitOptions.None);
			string format = "yyyyMMddHHmmss";
			for (int i = 0; i < arr.Length; i++) {
				string s = arr[i];
				while (s.Length < 14) {
					s += "0";
				}
				res.Add(DateTime.ParseExact(s, format, null));
			}
            return res.ToArray();
		}
		/// <summary>
		/// Scans the whole collection, so if the definition matches more than once the last match
		/// wins; returns null when no property matches.
		/// </summary>
		public static object getExtendedPropertyValue(ExtendedPropertyCollection coll, ExtendedPropertyDefinition pdef) {
			object value = null;
			foreach (ExtendedProperty prop in coll) {
				if (pdef.Equals(prop.PropertyDefinition)) {
					value = prop.Value;
				}
			}
			return value;
		}
        /// <summary>
        /// A one-element range is an inclusive lower bound with no end. With two or more elements,
        /// only the first two are used, as inclusive bounds. An empty array gives false.
        /// </summary>
        public static bool isInDateRange(DateTime dat, DateTime[] dateRange) {
			bool rc = false;
			if (dateRange.Length == 1) {
				if(dat >= dateRange[0]) {
					rc = true;
				}
			}
			else if (dateRange.Length >= 2){
				if(dat >= dateRange[0] && dat <= dateRange[1]) {
					rc = true;
				}
			}
			return rc;
		}

    }

     /// <summary>
     /// A Jurassic object that scripts can fill with key/value pairs, while C# code reads the same
     /// entries through InnerDic.
     /// </summary>
     public class EWSJSDictionary : Jurassic.Library.ObjectInstance {
        private Dictionary<string, object> m_innerDic = new Dictionary<string, object>();
       

        public EWSJSDictionary(ScriptEngine engine)
            : base(engine) 
        {
            // Registers the methods marked with JSFunction, so that scripts can call them by the
            // names given in the attributes.
            this.PopulateFunctions();
        }

        /// <summary>
        /// Returns the live dictionary rather than a copy, so script writes made through put or Add
        /// show up here.
        /// </summary>
        public Dictionary<string, object> InnerDic {
            get {
                return this.m_innerDic;
            }
        }

         #region JavaScript Methods

        /// <summary>
        /// Put a value for a key
        /// </summary>
        /// <param name="key">key</param>
        /// <param name="obj">value</param>
        [Jurassic.Library.JSFunction(Name = "put")]
        public void put(string key, object obj) {
            // Overwrites the value of an existing key instead of calling Dictionary.Add, which
            // would throw on a duplicate key.
            if (m_innerDic.ContainsKey(key)) m_innerDic[key] = obj;
            else m_innerDic.Add(key, obj);
        }
         /// <summary>
        /// Put a value for a key
        /// </summary>
        /// <param name="key">key</param>
        /// <param name="obj">value</param>
        [Jurassic.Library.JSFunction(Name = "Add")]
        public void Add(string key, object obj) {
            // Behaves the same as put, so scripts can use either name.
            if (m_innerDic.ContainsKey(key)) m_innerDic[key] = obj;
            else m_innerDic.Add(key, obj);
        }
        #endregion
    }

    /// <summary>
    /// Drives one export or purge run. setConfig must be called before download() or purge(),
    /// because init() and every folder walk read the config.
    /// </summary>
    public class EWSMailDownloader : IDisposable {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Read by every method. init() may also write the mailbox address back into it.
        /// </summary>
        private EWSMailDownloaderConfig config;
        private ExchangeService service;
        /// <summary>
        /// Extended string property that marks a mail as tagged. It is built in init() from the
        /// configured property set GUID and name, and it is shared with each session.
        /// </summary>
        private ExtendedPropertyDefinition epdTag;
        /// <summary>
        /// Makes init() run once. It is set only at the end of init(), so an exception part-way
        /// leaves it false and the next call redoes every step.
        /// </summary>
        private bool isInitialized = false;
        /// <summary>
        /// Chosen in init(). It receives a context for each folder and, during purge, for each
        /// mail, and it can set ignore flags on that context.
        /// </summary>
        private EWSMailDownloaderHandler handler;

        public void Dispose() {
        }
        
        public void setConfig(EWSMailDownloaderConfig config) {
            this.config = config;
        }
        //Use for Debugging-purpose
        public static void installConsoleAppender() {
            // Sends log output to the console at Debug level and above. Each line shows the level
            // padded to five characters, the thread and the message.
            ConsoleAppender consoleAppender = new ConsoleAppender();
            PatternLayout layout = new PatternLayout("%-5p [%t]: %m%n");
            layout.ActivateOptions();
            consoleAppender.Layout = layout;
            consoleAppender.Threshold = log4net.Core.Level.Debug;
            consoleAppender.ActivateOptions();
            
            BasicConfigurator.Configure(consoleAppender);
            
        }
        /**
         * Returns the folder path of the given folder
         * 
         */
        private string getFolderPath(FolderId folderId) {
            // Asks only for the folder id plus this one string property, so the bind fetches
            // nothing else.
            ExtendedPropertyDefinition extendedPropertyDefinition = new ExtendedPropertyDefinition(
                0x66B5, MapiPropertyType.String);
            PropertySet propertySet = new PropertySet(BasePropertySet.IdOnly);
            propertySet.Add(extendedPropertyDefinition);

            Folder folder = Folder.Bind(service, folderId, propertySet);
            string returnValue = null;
            object objvalue;
            // Leaves the result null when the server does not return the property.
            if (folder.TryGetProperty(extendedPropertyDefinition, out objvalue))
            {                
                returnValue = Convert.ToString(objvalue);
            }
            return returnValue;
        }
        /// <summary>
        /// Resolves a slash-separated path. The first segment must be a WellKnownFolderName member
        /// name, matched case-sensitively, and Enum.Parse throws ArgumentException otherwise. Each
        /// later segment is looked up among the direct children of the folder found so far. For
        /// example, "Inbox/Done" starts at the Inbox and then takes the first child whose display
        /// name equals "done" ignoring case.
        /// </summary>
        public FolderId resolveFolder(string folderPath, Mailbox mb, bool create) {
            string[] arr = folderPath.Split(new char[] { '/' });
            FolderId ret = null;
           
            FolderView folderView = new FolderView(Int32.MaxValue);
            for (int x = 0; x < arr.Length; x++) {
                if(x == 0) {
                    WellKnownFolderName wnf = (WellKnownFolderName)Enum.Parse(typeof(WellKnownFolderName), arr[x]);
                    // A null mailbox makes the id refer to the folder in the mailbox of the
                    // account the service connects as.
                    if (mb != null) ret = new FolderId(wnf, mb);
                    else ret = new FolderId(wnf);
                }
                else {
                    // Lists only direct children, up to Int32.MaxValue of them, so nested names
                    // must be spelled out segment by segment.
                    FindFoldersResults findfoldersResult = this.service.FindFolders(ret, folderView);
                    bool found = false;
                    foreach(Folder f in findfoldersResult) {
                        if(string.Compare(f.DisplayName, arr[x], true) == 0) {
                            ret = f.Id;
                            found = true;
                            break;
                        }
                    }
                    if(!found) {
                        // With create set, the missing folder is saved under the current parent
                        // and the walk continues into it. Without it, the whole resolution throws.
                        if (create) {
                            Folder f = new Folder(service);
                            f.DisplayName = arr[x];
                            f.Save(ret);
                            ret = f.Id;                            
                        }
                        else {
                            throw new Exception("Cannot find folder " + arr[x]);
                        }
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Needs init() to have run first, because it uses the service and copies epdTag into the
        /// session.
        /// </summary>
        private EWSMailDownloadSession getDownloadSession() {
            //check for explicit mailbox
            Mailbox mb = null;
            if (config.getMailboxAddress() != null) {
                if(log.IsInfoEnabled) log.Info("Processing mailbox " + config.getMailboxAddress());
                mb = new Mailbox();
                mb.Address = config.getMailboxAddress();
            }
            else {
                if(log.IsInfoEnabled) log.Info("Processing mailbox " + config.getUserName());
            }
            // The source folder is never created, so a wrong search path makes the run fail here.
            FolderId folderId = resolveFolder(config.getSearchFolder(), mb, false);
            FolderId moveFolderId = null;
            
            EWSMailDownloadSession session = new EWSMailDownloadSession(config, this, handler);
            session.setMailbox(mb);
            session.setSourceFolderId(folderId);
            
            // A move folder is optional. When it is configured, it is created if it does not exist
            // yet.
            if(config.getMoveFolder() != null && config.getMoveFolder().Length > 0) {
                moveFolderId = resolveFolder(config.getMoveFolder(), mb, true);
                session.setMoveFolderId(moveFolderId);
            }
            session.epdTag = epdTag;
            return session;
        }
        /// <summary>
        /// Step order matters. The mailbox address has to be defaulted before impersonation, which
        /// reads it, and the tag definition is built last, right before the initialized flag is
        /// set.
        /// </summary>
        private void init() {
            if(isInitialized) return;
            //Prepare javascript handler
            if (config.getScriptFile() == null) {
                // Without a script file, a handler class is used whose name marks it as doing
                // nothing, so the ignore flags keep their defaults.
                handler = new EWSMailDownloaderHandlerNoopImpl();
            }
            else {
                handler = new EWSMailDownloaderHandlerJavaScriptImpl(config.getScriptFile());
            }

            //Use domain credentials if a domain is given
            bool useDomain = false;
            // A non-empty domain selects the three-argument WebCredentials. Otherwise only the
            // user name and password are passed.
            if (config.getUserDomain() != null && config.getUserDomain().Length > 0) {
                useDomain = true;
            }
            // Only logs. Credentials are still built from the branches below.
            if (config.getUserName() != null && config.getUserName().Contains("\\")) {
                log.Info("Using NTLM auth for user " + config.getUserName());
            }
            this.service = new ExchangeService(ExchangeVersion.Exchange2010_SP2);
            ExchangeCredentials creds = null;
            if (useDomain) {
                if(log.IsInfoEnabled) log.Info("Using WebCredentials for domain " + config.getUserDomain());
                creds = new WebCredentials(config.getUserName(), config.getPassword(), config.getUserDomain());
            }
            else creds = new WebCredentials(config.getUserName(), config.getPassword());
            
            // When no mailbox address is set, a user name containing "@" is taken as the mailbox
            // address. The user name must not be null here, or Contains throws.
            if (config.getMailboxAddress() == null && config.getUserName().Contains("@")) {
                config.setMailboxAddress(config.getUserName());
            }
            // Impersonation uses the mailbox address as an SMTP id, so it relies on the defaulting
            // step just above.
            if(config.isImpersonate()) {
                ImpersonatedUserId impersonatedUserId = new ImpersonatedUserId();
                impersonatedUserId.IdType = ConnectingIdType.SmtpAddress;
                impersonatedUserId.Id = config.getMailboxAddress();
                service.ImpersonatedUserId = impersonatedUserId;
            }

            this.service.Credentials = creds;
            service.Url = new Uri(config.getEwsURL());
                // Guid.Parse throws if the configured property set id is not a GUID, which leaves
                // the downloader uninitialized.
                epdTag = new ExtendedPropertyDefinition(
                    Guid.Parse(config.getTagPropertySetId()),
                    config.getTagName(),
                MapiPropertyType.String
                );
                isInitialized = true;
        }
        /// <summary>
        /// Downloads the mails of one folder and then recurses into its subfolders. folderPath
        /// grows by a backslash and the folder name at each level, so a root call with "" yields
        /// paths such as "\Inbox\Sub".
        /// </summary>
        private void downloadFolder(EWSMailDownloadSession session, FolderId folderId, FolderId moveFolderId, string folderPath) {
            
            ItemView itemView = new ItemView(config.getPageSize());
            SearchFilter filter = null;
        
            //Check if we should only download untagged mails
            if(config.isTagMails() && !config.isReExport()) {
                filter = new SearchFilter.Not(new SearchFilter.Exists(epdTag));
            }

            //Check for last modificatio range
            if(config.getLastModifiedTimeRange() != null && config.getLastModifiedTimeRange().Length > 0) {
                // Joins the tag filter, if any, with the time bounds. The first range element is
                // the lower bound and the optional second is the upper bound, both inclusive.
                SearchFilter.SearchFilterCollection sfcRange = new SearchFilter.SearchFilterCollection(LogicalOperator.And);
                if(filter != null) {
                    sfcRange.Add(filter);
                }
                ExtendedPropertyDefinition extDef = new ExtendedPropertyDefinition(0x3008, MapiPropertyType.SystemTime);
                sfcRange.Add(new SearchFilter.IsGreaterThanOrEqualTo(extDef, config.getLastModifiedTimeRange()[0]));
                if(config.getLastModifiedTimeRange().Length > 1) {
                    sfcRange.Add(new SearchFilter.IsLessThanOrEqualTo(extDef, config.getLastModifiedTimeRange()[1]));
                }
                filter = sfcRange;
            }
            // Binds with the name, id and count property set, so the display name and TotalCount
            // are available below.
            Folder folder = Folder.Bind(service, folderId, ExchangePropertySet.FolderNameIdCount);
            folderPath = folderPath + "\\" + folder.DisplayName.Trim();
            EWSMailDownloaderContext ctx = new EWSMailDownloaderContext(session.getScriptEngine(), folder, this, session);
            ctx.setDownload(true);
            // The script sees the folder before any mail is read. Its ignore flag skips the folder
            // and its whole subtree, while ignoreMails skips only this folder's mails.
            handler.handleItem(ctx);
            
            if(ctx.isIgnore()) {
                if(log.IsInfoEnabled) log.Info("Igoring folder path " + folderPath + " due to ignore flag on context (scripting)");
            }
            else {
                // Taken once before paging and passed to the exporter for each mail, so it does
                // not change while mails are moved out.
                int totalCount = folder.TotalCount;
                if(log.IsInfoEnabled) log.Info("Processing folder path " + folderPath + " (" + totalCount + ") ...");
                if(!ctx.isIgnoreMails()) {
                    try {
                        while (true) {
                            FindItemsResults<Item> items = null;
                            // Every page runs the same filter, so mails that the exporter tags
                            // drop out of later pages. This is why the offset is corrected below.
                            if (filter != null) items = service.FindItems(folderId, filter, itemView);
                            else items = service.FindItems(folderId, itemView);
                            int removed = 0;
                            foreach (Item item in items) {
                                try {
                                    // Checked before each mail. The break leaves only the current
                                    // page's loop.
                                    if(session.isDownloadLimitReached()) {
                                        if(log.IsInfoEnabled) log.Info("Mail download limit has been reached. Bailing out");
                                        break;
                                    }
                                    if (item is EmailMessage) {
                                        // A true return from the exporter means the mail left the
                                        // result set, and it is counted for the offset correction.
                                        if (session.getMailExporter().ProcessEmailMessage((EmailMessage)item, folderPath, moveFolderId, totalCount, null)) removed++;
                                    }
                                }
                                catch (Exception ex) {
                                    // One bad mail is logged and skipped, and the rest of the page
                                    // continues.
                                    if(log.IsErrorEnabled) log.Error("Error processing item: ", ex);
                                }
                            }
                            if (!items.MoreAvailable) {
                                break;
                            }
                            else {
                                if(log.IsInfoEnabled) log.Info("Going to next result page at offset " + items.NextPageOffset);
                            }
                            // The same view is reused for every page, so its offset carries the
                            // position. A page of 100 starting at 0 continues at the offset the
                            // server reports, for example 100, less the mails of this page that
                            // left the search by being moved, deleted or tagged.
                            itemView.Offset = (int)items.NextPageOffset - removed;
                        }
                    }
                    catch (Exception ex) {
                        // An error in searching or paging ends the mail loop for this folder only.
                        // Subfolders are still walked.
                        if(log.IsErrorEnabled) log.Error("Error processing folder elements: ", ex);
                    }
                }
                // Subfolders are not visited once the limit is reached, and the loop below stops
                // after any subfolder that reaches it.
                if (config.isRecursive() && !session.isDownloadLimitReached()) {
                    FolderView folderView = new FolderView(Int32.MaxValue);
                    PropertySet fpSet = new PropertySet(BasePropertySet.FirstClassProperties);
                    ExtendedPropertyDefinition extendedPropertyDefinition = new ExtendedPropertyDefinition(0x10F4, MapiPropertyType.Boolean);
                    // When hidden folders are excluded, the view also requests the Boolean
                    // property read as the hidden flag. Without that request, the value below
                    // would always be null.
                    if(!config.isImportHiddenFolders()) {
                        fpSet.Add(extendedPropertyDefinition);
                        folderView.PropertySet = fpSet;
                    }
                    FindFoldersResults findfoldersResult = this.service.FindFolders(folderId, folderView);
                    foreach (Folder item in findfoldersResult.Folders){
                        if(!config.isImportHiddenFolders()) {
                            object value = EWSUtils.getExtendedPropertyValue(item.ExtendedProperties, extendedPropertyDefinition);
                            // A folder that does not return the flag is treated as visible.
                            if (value != null) {
                                bool isHidden = (bool)value;
                                if (isHidden) {
                                    if (log.IsInfoEnabled) {                                        
                                        log.Info("Ignoring folder " + item.DisplayName + ". Folder is hidden.");
                                    }
                                    continue;
                                }
                            }                                
                        }
                        // Subfolders get the parent's move folder, so all moved mails end up in
                        // one target folder.
                        downloadFolder(session, item.Id, moveFolderId, folderPath);
                        if(session.isDownloadLimitReached()) {
                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Runs a purge. It connects to the index server, walks the source tree and deletes mails
        /// that can be matched there, then always logs out and releases the connection factory.
        /// </summary>
        public void purge() {
            init();
            // Only a warning. Without a mask field, purgeEmailMessage sends no key criteria with
            // its search.
            if(config.getEloMaskField() == null || config.getEloMaskField().Length == 0) {
                if(log.IsWarnEnabled) log.Warn("No ELO mask field has been provided. This may lead to errors");
            }
            // Without an index server URL nothing is purged, and the try block with its logout
            // never runs.
            if(config.getIxUrl() == null || config.getIxUrl().Length == 0) {
                if(log.IsErrorEnabled) log.Error("IndexServer URL is empty");
                return;
            }
            EloixClient.IndexServer.IXConnFactory ixFactory = null;
            EloixClient.IndexServer.IXConnection ix = null;
            try {
                string hostName = System.Environment.MachineName;
                String ixPass = config.getIxPass();                
                ixFactory = new EloixClient.IndexServer.IXConnFactory(config.getIxUrl(), "SYLERIX EWS MailImporter", "1.0");
                ix = ixFactory.Create(config.getIxUser(), ixPass, hostName, null);
                // Resolving the session inside the try means that a folder resolution failure
                // still reaches the logout in finally.
                EWSMailDownloadSession session = getDownloadSession();
                session.setIxConnection(ix);
                purgeFolder(session, session.getSourceFolderId(), session.getMoveFolderId(), "");
            }
            finally {
                if(ix != null) ix.Logout();
                if(ixFactory != null) ixFactory.Done();
                DateTime done = DateTime.Now;
                if(log.IsInfoEnabled) log.Info("Finishing purge execution at " + done);
            }

        }
        /// <summary>
        /// Mirrors downloadFolder for purging, but builds no time filter and runs no download-limit
        /// check inside the mail loop.
        /// </summary>
        private void purgeFolder(EWSMailDownloadSession session, FolderId folderId, FolderId moveFolderId, string folderPath) {
            ItemView itemView = new ItemView(config.getPageSize());
            SearchFilter filter = null;
            // Only the exact Tag method limits the search to tagged mails. Any other value
            // searches all mails of the folder.
            if (config.getPurgeMethod() == PurgeMethod.Tag) filter = new SearchFilter.Exists(epdTag);
            // The folder bind asks only for the id and display name, since only the name is used
            // here.
            PropertySet propertySet = new PropertySet(BasePropertySet.IdOnly);
            propertySet.Add(FolderSchema.DisplayName);
            Folder folder = Folder.Bind(service, folderId, propertySet);
            folderPath = folderPath + "\\" + folder.DisplayName.Trim();
            EWSMailDownloaderContext ctx = new EWSMailDownloaderContext(session.getScriptEngine(), folder, this, session);
            ctx.setPurge(true);
            // As in downloadFolder, the folder context lets the script skip the whole subtree or
            // only its mails. The purge flag tells the script which run it is in.
            handler.handleItem(ctx);
            
            if(ctx.isIgnore()) {
                if (log.IsInfoEnabled) log.Info("Igoring folder path " + folderPath + " due to ignore flag on context (scripting)");
            }
            else {
                if (log.IsInfoEnabled) log.Info("Purging folder path " + folderPath + "...");
                if(!ctx.isIgnoreMails()) { 
                    try {
                        while (true) {
                            FindItemsResults<Item> items = null;
                            if(filter != null) items = service.FindItems(folderId, filter, itemView);
                            else items = service.FindItems(folderId, itemView);
                            int removed = 0;

                            foreach (Item item in items) {
                                try {
                                    if (item is EmailMessage) {
                                        // A soft-deleted mail leaves the folder, so it counts
                                        // toward the offset correction.
                                        if (purgeEmailMessage(session, (EmailMessage)item, moveFolderId, folderPath)) removed++;
                                    }
                                }
                                catch (Exception ex) {
                                    if(log.IsErrorEnabled) log.Error("Error purging item: ", ex);
                                }
                            }
                            if (!items.MoreAvailable) {
                                break;
                            }
                            else {
                                if(log.IsInfoEnabled) log.Info("Going to next result page at offset " + items.NextPageOffset);
                            }
                            // Same page offset correction as in the download loop, with deleted
                            // mails as the removed ones.
                            itemView.Offset = (int)items.NextPageOffset - removed;
                        }
                    }
                    catch (Exception ex) {
                        if(log.IsErrorEnabled) log.Error("Error processing folder elements: ", ex);
                    }
                }
                if (config.isRecursive() && !session.isDownloadLimitReached()) {
                    FolderView folderView = new FolderView(Int32.MaxValue);
                    PropertySet fpSet = new PropertySet(BasePropertySet.FirstClassProperties);
                    ExtendedPropertyDefinition extendedPropertyDefinition = new ExtendedPropertyDefinition(0x10F4, MapiPropertyType.Boolean);
                    if(!config.isImportHiddenFolders()) {
                        fpSet.Add(extendedPropertyDefinition);
                        folderView.PropertySet = fpSet;
                    }
                    FindFoldersResults findfoldersResult = this.service.FindFolders(folderId, folderView);
                    foreach (Folder item in findfoldersResult){
                        if(!config.isImportHiddenFolders()) {
                            object value = EWSUtils.getExtendedPropertyValue(item.ExtendedProperties, extendedPropertyDefinition);
                            // The type check treats a missing or non-Boolean flag value as a
                            // visible folder.
                            if (value is bool) {
                                bool isHidden = (bool)value;
                                if (isHidden) {
                                    if (log.IsInfoEnabled) {                                        
                                        log.Info("Ignoring folder " + item.DisplayName + ". Folder is hidden.");
                                    }
                                    continue;
                                }
                            }                                
                        }
                        purgeFolder(session, item.Id, moveFolderId, folderPath);
                        if(session.isDownloadLimitReached()) {
                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Runs one export: initialize once, resolve the session folders, then walk from the source
        /// folder with an empty starting path.
        /// </summary>
        public void download() {
            init();
            EWSMailDownloadSession session = getDownloadSession();
            downloadFolder(session, session.getSourceFolderId(), session.getMoveFolderId(), "");
            DateTime done = DateTime.Now;
            if(log.IsInfoEnabled) log.Info("Finishing downloading execution at " + done);
        }
        
        /// <summary>
        /// Returns true when the mail was deleted, so it has left the folder.
        /// </summary>
        private bool purgeEmailMessage(EWSMailDownloadSession session, EmailMessage msg, FolderId moveFolderId, string folderPath) {
            // Message label used only in log lines. It gains the tag value once that is known.
            string msgId = msg.Subject + ", " + msg.Id;
            // Uses HasFlag, so any method value that includes the Tag flag reads the tag, while
            // purgeFolder filters by tag only for the exact Tag value.
            bool byELO = config.getPurgeMethod().HasFlag(PurgeMethod.Tag);

            PropertySet ps = new PropertySet(BasePropertySet.FirstClassProperties);
            if(byELO) ps.Add(epdTag);
            // Loads first-class properties, plus the tag when it is needed, so that the tag can be
            // read from ExtendedProperties below.
            msg.Load(ps);
            EWSMailDownloaderContext ctx = new EWSMailDownloaderContext(session.getScriptEngine(), msg, this, session);
            // Asking for up to five results is enough to tell a single match from an ambiguous
            // one.
            int maxResults = 5;
            EloixClient.IndexServer.FindInfo findInfo = new EloixClient.IndexServer.FindInfo();
            EloixClient.IndexServer.FindByIndex fByIndex = new EloixClient.IndexServer.FindByIndex();
            EloixClient.IndexServer.FindOptions fOptions = new EloixClient.IndexServer.FindOptions();
            findInfo.findByIndex = fByIndex;
            findInfo.findOptions = fOptions;
            fOptions.totalCount = maxResults;
            if (byELO) {
                string eloValue = (string)EWSUtils.getExtendedPropertyValue(msg.ExtendedProperties, epdTag);
                if (session.getConfig().getEloMaskName() != null && session.getConfig().getEloMaskName().Length > 0) fByIndex.maskId = session.getConfig().getEloMaskName();
                // A mail without a tag value is kept, and the script handler is not called for it.
                if (eloValue == null || eloValue.Length == 0) {
                    if(log.IsWarnEnabled) log.Warn("Cannot purge mail " + msgId + " due to missing tag");
                    return false;
                }
                // Searches the configured index field for the tag value. Without a field, no key
                // criterion is set.
                if(session.getConfig().getEloMaskField() != null && session.getConfig().getEloMaskField().Length > 0) {
                    EloixClient.IndexServer.ObjKey objKey = new EloixClient.IndexServer.ObjKey();
                    objKey.name = session.getConfig().getEloMaskField();
                    objKey.data = new string[] { eloValue };
                    fByIndex.objKeys = new EloixClient.IndexServer.ObjKey[] { objKey };
                }
                msgId = msgId + ", " + eloValue;
            }
            ctx.setPurge(true);
            // Called after the tag checks, so the script can veto the deletion of a mail that
            // would otherwise be searched.
            handler.handleItem(ctx);
            if(ctx.isIgnore()) {
                if(log.IsInfoEnabled) log.Info("Ignoring item " + msg.Subject + " due to ignore flag on context (scripting)");
                return false;
            }
            EloixClient.IndexServer.FindResult r = null;
            try {
                r = ((EloixClient.IndexServer.IXServicePortIFAuth)session.getIxConnection().Ix).findFirstSords(findInfo, maxResults, EloixClient.IndexServer.SordC.mbLean);
                // Only exactly one hit deletes the mail. For example, two hits are logged as
                // ambiguous and zero hits only at debug level, and the mail stays in both cases.
                if (r.sords.Length == 1) {
                    if(log.IsInfoEnabled) log.Info("Purging mail " + msgId);
                    // Soft delete moves the item out of the folder without removing it outright.
                    msg.Delete(DeleteMode.SoftDelete);
                    return true;
                }
                else if (r.sords.Length > 1) {
                    if(log.IsErrorEnabled) log.Error("Cannot purge mail item " + msgId + ", ambigous search results: " + r.sords.Length);
                }
                else {
                    if(log.IsDebugEnabled) log.Debug("Cannot find mail " + msgId);
                }
            }
            catch (Exception ex) {
                // Search or delete errors are logged and the mail is kept, so the method returns
                // false.
                if(log.IsErrorEnabled) log.Error("Error while purging mail " + msgId + ": ", ex);
            }
            finally {
                // Closes the server-side search whenever a result came back, including after an
                // exception thrown by the delete.
                if (r != null) {
                    ((EloixClient.IndexServer.IXServicePortIFAuth)session.getIxConnection().Ix).findClose(r.searchId);
                }
            }
            return false;
        }

    }
}
