/*
 * Exposes one mail item or one folder to a handler script as a script object, so the script can
 * read its target and set flags that steer what happens to it. The two constructors differ only in
 * whether item or folder is stored; both bind the downloader and session, create an empty metadata
 * dictionary on the same engine and register the attributed methods. Methods marked with
 * JSFunctionAttribute are callable from the script, while the plain setters for download, purge,
 * folder and service stay on the C# side.
 */
using Jurassic;
using Jurassic.Library;
using Microsoft.Exchange.WebServices.Data;

namespace Belveza.Runtime.Wrappers.ExchangeWS.ExportImport
{
public class EWSMailDownloaderContext : ObjectInstance
{
    private Item item;
    private Folder folder;
    private ExchangeService exchangeService;
    private FolderId moveFolder;
    private EWSMailDownloader downloader;
    private EWSMailDownloadSession session;
    private bool ignoreMails = false;
    private bool ignore     = false;
    private EWSJSDictionary metaData = null;
    /// <summary>
    /// export starts true and download and purge false, so a script that changes nothing leaves the
    /// item marked for export.
    /// </summary>
    private bool export = true;
    private bool download = false;
    private bool purge = false;
    private ScriptEngine scriptEngine = null;

    /// <summary>
    /// Context for a mail; folder stays null here.
    /// </summary>
    public EWSMailDownloaderContext(ScriptEngine engine, Item item, EWSMailDownloader downloader, EWSMailDownloadSession session) : base(engine)
    {
        this.item = item;
        setDownloader(downloader);
        setSession(session);
        this.scriptEngine = engine;
        this.metaData = new EWSJSDictionary(engine);
        // Publishes each method marked with JSFunctionAttribute as a function property of this
        // object, which is what makes them callable from the script.
        PopulateFunctions();
    }

    public EWSMailDownloaderContext(ScriptEngine engine, Folder folder, EWSMailDownloader downloader, EWSMailDownloadSession session) : base(engine)
    {
        this.folder = folder;
        setDownloader(downloader);
        setSession(session);
        this.scriptEngine = engine;
        this.metaData = new EWSJSDictionary(engine);
        PopulateFunctions();
    }


    [JSFunctionAttribute(Name="isFolder")]
    public bool isFolder()
    {
        // Decided only by whether an item is present, so a context built for a mail stays a mail
        // even if setFolder is called later.
        return item == null;
    }

    [JSFunctionAttribute(Name="isMail")]
    public bool isMail()
    {
        return item != null;
    }

    [JSFunctionAttribute(Name = "isIgnoreMails")]
    public bool isIgnoreMails()
    {
        return this.ignoreMails;
    }

    [JSFunctionAttribute(Name = "setIgnoreMails")]
    public void setIgnoreMails(bool ignoreMails)
    {
        this.ignoreMails = ignoreMails;
    }

    public FolderId getMoveFolder()
    {
        return moveFolder;
    }

    public void setMoveFolder(FolderId moveFolder)
    {
        this.moveFolder = moveFolder;
    }

    public ExchangeService getExchangeService()
    {
        return exchangeService;
    }

    public void setExchangeService(ExchangeService exchangeService)
    {
        this.exchangeService = exchangeService;
    }

    public Folder getFolder()
    {
        return folder;
    }

    public void setFolder(Folder folder)
    {
        this.folder = folder;
    }

    [JSFunctionAttribute(Name = "getMetaData")]
    public EWSJSDictionary getMetaData()
    {
        return metaData;
    }

    [JSFunctionAttribute(Name = "setMetaData")]
    public void setMetaData(EWSJSDictionary metaData)
    {
        this.metaData = metaData;
    }

    public EWSMailDownloader getDownloader()
    {
        return downloader;
    }

    public void setDownloader(EWSMailDownloader downloader)
    {
        this.downloader = downloader;
    }

    public EWSMailDownloadSession getSession() {
        return session;
    }

    public void setSession(EWSMailDownloadSession session) {
        this.session = session;
    }

    [JSFunctionAttribute(Name = "getItemName")]
    public string getItemName()
    {
        // Returns the mail subject when an item is present, else the folder display name, and null
        // when neither is set.
        string itemName = null;
        if (item != null)
            itemName = item.Subject;
        else if (folder != null)
            itemName = folder.DisplayName;
        return itemName;
    }

    [JSFunctionAttribute(Name = "isIgnore")]
    public bool isIgnore()
    {
        return ignore;
    }


    [JSFunctionAttribute(Name = "setIgnore")]
    public void setIgnore(bool ignore)
    {
        this.ignore = ignore;
    }

    [JSFunctionAttribute(Name = "isExport")]
    public bool isExport()
    {
        return export;
    }

    [JSFunctionAttribute(Name = "setExport")]
    public void setExport(bool export)
    {
        this.export = export;
    }

    [JSFunctionAttribute(Name = "isPurge")]
    public bool isPurge()
    {
        return purge;
    }

    /// <summary>
    /// Not marked for the script, so scripts can read purge through isPurge but only C# code can
    /// change it; setDownload below works the same way.
    /// </summary>
    public void setPurge(bool purge)
    {
        this.purge = purge;
    }

    [JSFunctionAttribute(Name = "isDownload")]
    public bool isDownload()
    {
        return download;
    }

    public void setDownload(bool download)
    {
        this.download = download;
    }

    [JSFunctionAttribute(Name = "getSearchFolder")]
    public string getSearchFolder()
    {
        // Read from the session configuration, so every context of one session sees the same
        // search folder.
        return session.getConfig().getSearchFolder();
    }

    [JSFunctionAttribute(Name = "setMoveFolder")]
    public void setMoveFolder(string folderPath)
    {
        // Resolves the path through the session with create set to true, asking for a missing
        // folder to be created; the FolderId overload above is not visible to scripts.
        setMoveFolder(session.resolveFolder(folderPath, true));
    }
}
}
