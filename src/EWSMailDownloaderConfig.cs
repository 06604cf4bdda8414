/*
 * Collects every setting of a mail download run as private fields with defaults, exposed through
 * get/set or is/set accessor pairs. A configuration is built either by calling the setters
 * directly or through fromArgs, which walks a command-line array and maps recognised flags onto
 * the same setters. isValid checks only that a user name and a password are present, and the
 * download session reads maxItems and maxBytes as caps. Two fields have no setter and are filled
 * only by fromArgs.
 */
using System.Collections.Generic;

namespace Belveza.Runtime.Wrappers.ExchangeWS.ExportImport
{
public class EWSMailDownloaderConfig 
{
	private bool downloadAttachments;
	private bool writeMetaFiles;
	private string userName;
	private string password;
    /// <summary>
    /// Default endpoint, kept unless setEwsURL or the ewsurl flag replaces it.
    /// </summary>
    private string ewsURL = "https://outlook.office365.com/EWS/Exchange.asmx";
    private string mailboxAddress;
    private bool impersonate = false;
	private string targetDir;
    /// <summary>
    /// Default page size of 10; fromArgs has no flag for it, so only setPageSize changes it.
    /// </summary>
    private int pageSize = 10;
    private string searchFolder = "Inbox";
    /// <summary>
    /// Null means no move folder is configured.
    /// </summary>
    private string moveFolder = null;
    private bool deleteMails = false;
    private bool tagMails = false;
    private string tagName = "ECMObjectID";
    private string tagPropertySetId = "a75b9c74-894e-46f1-90d7-417f356b7817";
    private bool recursive = false;
    /// <summary>
    /// Starts empty here; the constructor adds three default names to it.
    /// </summary>
    private List<string> metaFieldIgnoreList = new List<string>();
    /// <summary>
    /// Null leaves the cap off, and the session's isDownloadLimitReached skips a null cap.
    /// </summary>
    private int? maxItems = null;
    private long? maxBytes = null;
    private bool reExport = false;
    private bool importHiddenFolders = false;
    private string userDomain = null;
    private string scriptFile = null;
    private bool purge = false;
    private bool download = true;
    /// <summary>
    /// Defaults to Tag; no flag in fromArgs sets it, and the same holds for deleteMails,
    /// importHiddenFolders and download.
    /// </summary>
    private PurgeMethod purgeMethod = PurgeMethod.Tag;
    private string eloMaskField = null;
    private string eloMaskName = null;
    private string ixUser = null;
    private string ixPass = null;
    private string ixUrl = null;
    private bool makeSubDirs;
    /// <summary>
    /// Stays null unless set; fromArgs fills it from the lastmodified flag.
    /// </summary>
    private System.DateTime[] lastModifiedTimeRange = null;
    /// <summary>
    /// logFile and noConsole have no setters and are written only inside fromArgs, which can reach
    /// the private fields of the instance it builds.
    /// </summary>
    private string logFile = null;
    private bool noConsole = false;

    public EWSMailDownloaderConfig() {
		// Seeds the ignore list with three names; setMetaFieldIgnoreList replaces the list as a
		// whole, so these are lost unless the new list contains them.
		metaFieldIgnoreList.Add("MimeContent");
		metaFieldIgnoreList.Add("Attachments");
		metaFieldIgnoreList.Add("LoadedPropertyDefinitions");
	}

	public bool isDownloadAttachments() {
		return downloadAttachments;
	}

	public void setDownloadAttachments(bool downloadAttachments) {
		this.downloadAttachments = downloadAttachments;
	}

	public bool isWriteMetaFiles() {
		return writeMetaFiles;
	}

	public void setWriteMetaFiles(bool writeMetaFiles) {
		this.writeMetaFiles = writeMetaFiles;
	}

	public string getUserName() {
		return userName;
	}

	public void setUserName(string userName) {
		this.userName = userName;
	}

	public string getPassword() {
		return password;
	}

	public void setPassword(string password) {
		this.password = password;
	}

    public string getEwsURL() {
        return ewsURL;
    }

    public void setEwsURL(string ewsURL) {
        this.ewsURL = ewsURL;
    }

    public string getMailboxAddress() {
        return mailboxAddress;
    }

    public void setMailboxAddress(string mailboxAddress) {
        this.mailboxAddress = mailboxAddress;
    }

    public bool isImpersonate() {
        return impersonate;
    }

    public void setImpersonate(bool impersonate) {
        this.impersonate = impersonate;
    }

    public string getTargetDir() { 
		return targetDir;
	}

	public void setTargetDir(string targetDir) { 
		this.targetDir = targetDir;
	}

    public string getMoveFolder()
    {
        return moveFolder;
    }

    public void setMoveFolder(string moveFolder)
    {
        this.moveFolder = moveFolder;
    }

    public bool isDeleteMails() {
		return deleteMails;
	}

	public void setDeleteMails(bool dm) { 
		deleteMails = dm;
    }

    public int getPageSize() {
        return pageSize;
    }

    public void setPageSize(int pageSize) {
        this.pageSize = pageSize;
    }

    public string getSearchFolder() {
        return searchFolder;
    }

    public void setSearchFolder(string searchFolder) {
        this.searchFolder = searchFolder;
    }

    public bool isTagMails() {
        return tagMails;
    }

    public void setTagMails(bool tagMails) {
        this.tagMails = tagMails;
    }

    public string getTagName() {
        return tagName;
    }

    public void setTagName(string tagName) {
        this.tagName = tagName;
    }

    public string getTagPropertySetId() {
        return tagPropertySetId;
    }

    public void setTagPropertySetId(string tagPropertySetId) {
        this.tagPropertySetId = tagPropertySetId;
    }

    public bool isRecursive() {
        return recursive;
    }

    public void setRecursive(bool recursive) {
        this.recursive = recursive;
    }

    public List<string> getMetaFieldIgnoreList() {
        // Returns the live list, so a caller adding to it changes this configuration.
        return metaFieldIgnoreList;
    }

    public void setMetaFieldIgnoreList(List<string> metaFieldIgnoreList) {
        this.metaFieldIgnoreList = metaFieldIgnoreList;
    }

    public bool isValid()
    {
        bool isOk = true;
        // Only user name and password are required. Each fails when null or of length zero, so a
        // value of a single space passes, and no other field, such as the URL or target directory,
        // is checked.
        string[] requiredProps = { getUserName(), getPassword() };
        foreach (var prop in requiredProps)
        {
            if(prop == null || prop.Length == 0 ) 
				isOk = false;
        }

        return isOk;
    }

    public int? getMaxItems() {
        return maxItems;
    }

    public void setMaxItems(int? maxItems) {
        this.maxItems = maxItems;
    }

    public bool isReExport() {
        return reExport;
    }

    public void setReExport(bool reExport) {
        this.reExport = reExport;
    }

    public long? getMaxBytes() {
        return maxBytes;
    }

    public void setMaxBytes(long? maxBytes) {
        this.maxBytes = maxBytes;
    }

    public bool isImportHiddenFolders() {
        return importHiddenFolders;
    }

    public void setImportHiddenFolders(bool importHiddenFolders) {
        this.importHiddenFolders = importHiddenFolders;
    }

    public string getUserDomain() {
        return userDomain;
    }

    public void setUserDomain(string userDomain) {
        this.userDomain = userDomain;
    }

    public string getScriptFile() {
        return scriptFile;
    }

    public void setScriptFile(string scriptFile) {
        this.scriptFile = scriptFile;
    }

    public bool isPurge() {
        return purge;
    }

    public void setPurge(bool purge) {
        this.purge = purge;
    }

    public string getIxUser() {
        return ixUser;
    }

    public void setIxUser(string ixUser) {
        this.ixUser = ixUser;
    }

    public string getIxPass() {
        return ixPass;
    }

    public void setIxPass(string ixPass) {
        this.ixPass = ixPass;
    }

    public string getIxUrl() {
        return ixUrl;
    }

    public void setIxUrl(string ixUrl) {
        this.ixUrl = ixUrl;
    }

    public PurgeMethod getPurgeMethod() {
        return purgeMethod;
    }

    public void setPurgeMethod(PurgeMethod purgeMethod) {
        this.purgeMethod = purgeMethod;
    }

    public string getEloMaskField() {
        return eloMaskField;
    }

    public void setEloMaskField(string eloMaskField) {
        this.eloMaskField = eloMaskField;
    }

    public string getEloMaskName() {
        return eloMaskName;
    }

    public void setEloMaskName(string eloMaskName) {
        this.eloMaskName = eloMaskName;
    }

    public bool isDownload() {
        return download;
    }

    public void setDownload(bool download) {
        this.download = download;
    }

    public bool isMakeSubDirs() {
        return makeSubDirs;
    }

    public void setMakeSubDirs(bool makeSubDirs) {
        this.makeSubDirs = makeSubDirs;
    }

    public System.DateTime[] getLastModifiedTimeRange() {
        return lastModifiedTimeRange;
    }

    public void setLastModifiedTimeRange(System.DateTime[] lastModifiedTimeRange) {
        this.lastModifiedTimeRange = lastModifiedTimeRange;
    }

    public string getLogFile() {
        return logFile;
    }

    public bool isNoConsole() {
        return noConsole;
    }

    public static EWSMailDownloaderConfig fromArgs(string[] args) {
        EWSMailDownloaderConfig config = new EWSMailDownloaderConfig();
        // k is also advanced by each flag that takes a value, so that value is consumed and is not
        // read as a flag on the next turn.
        for (int k = 0; k < args.Length; k++) {
            string arg = args[k];
            // Strips one leading slash and then up to two dashes, so /username, -username,
            // --username and /--username all reduce to username before the comparisons.
            arg = arg.StartsWith("/") ? arg.Substring (1) : arg;
			arg = arg.StartsWith("-") ? arg.Substring (1) : arg;
			arg = arg.StartsWith("-") ? arg.Substring (1) : arg;
			// An argument matching no branch is skipped. Flags from attachments onward take no
			// value and only switch a setting on; there is no way to switch one off from the
			// command line.
			if (arg.equalsIgnoreCase("username")) {
                config.setUserName(args[++k]);
            } else if (arg.equalsIgnoreCase("password")) {
                config.setPassword(args[++k]);
            } else if (arg.equalsIgnoreCase("mailbox")) {
                config.setMailboxAddress(args[++k]);
            } else if (arg.equalsIgnoreCase("searchfolder")) {
                config.setSearchFolder(args[++k]);
            } else if (arg.equalsIgnoreCase("movefolder")) {
                config.setMoveFolder(args[++k]);
            } else if (arg.equalsIgnoreCase("targetdir")) {
                config.setTargetDir(args[++k]);
            } else if (arg.equalsIgnoreCase("maxitems")) {
                // int.Parse and long.Parse throw a FormatException on non-numeric text, which ends
                // the whole parse.
                config.setMaxItems(int.Parse(args[++k]));
            } else if (arg.equalsIgnoreCase("maxbytes")) {
                config.setMaxBytes(long.Parse(args[++k]));
            } else if (arg.equalsIgnoreCase("logfile")) {
                // No setter exists for logFile, so the value goes straight into the field.
                config.logFile = args[++k];
            } else if (arg.equalsIgnoreCase("ewsurl")) {
                config.setEwsURL(args[++k]);
            } else if (arg.equalsIgnoreCase("userdomain")) {
                config.setUserDomain(args[++k]);
            } else if (arg.equalsIgnoreCase("scriptfile")) {
                config.setScriptFile(args[++k]);
            } else if (arg.equalsIgnoreCase("ixuser")) {
                config.setIxUser(args[++k]);
            } else if (arg.equalsIgnoreCase("ixpass")) {
                config.setIxPass(args[++k]);
            } else if (arg.equalsIgnoreCase("ixurl")) {
                config.setIxUrl(args[++k]);
            } else if (arg.equalsIgnoreCase("elomaskname")) {
                config.setEloMaskName(args[++k]);
            } else if (arg.equalsIgnoreCase("elomaskfield")) {
                config.setEloMaskField(args[++k]);
            } else if (arg.equalsIgnoreCase("attachments")) {
                config.setDownloadAttachments(true);
            } else if (arg.equalsIgnoreCase("tagmails")) {
                config.setTagMails(true);
            } else if (arg.equalsIgnoreCase("purge")) {
                config.setPurge(true);
            } else if (arg.equalsIgnoreCase("metafiles")) {
                config.setWriteMetaFiles(true);
            } else if (arg.equalsIgnoreCase("impersonate")) {
                config.setImpersonate(true);
            } else if (arg.equalsIgnoreCase("recursive")) {
                config.setRecursive(true);
            } else if (arg.equalsIgnoreCase("reexport")) {
                config.setReExport(true);
            } else if (arg.equalsIgnoreCase("makesubdirs")) {
                config.setMakeSubDirs(true);
            } else if (arg.equalsIgnoreCase("noconsole")) {
                config.noConsole=true;
            } else if (arg.equalsIgnoreCase("lastmodified")) {
                config.setLastModifiedTimeRange(EWSUtils.getDateRange(args[++k]));
            }
        }

        return config;
    }
}
}
