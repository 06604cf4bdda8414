// Stand-in for the EWS Managed API and an Exchange mailbox, kept in a folder (the mailbox store).
// The store holds one directory per mailbox address; folders are directories and mails are .eml
// files. There is no network and no credential check.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2010_SP2, Exchange2015 }

    public enum ConnectingIdType { SmtpAddress }

    public enum WellKnownFolderName { Inbox, SentItems, Drafts, DeletedItems, JunkEmail, Outbox, RecoverableItemsDeletions }

    public enum DeleteMode { SoftDelete }

    public enum ConflictResolutionMode { AutoResolve }

    public abstract class ExchangeCredentials { }

    public class WebCredentials : ExchangeCredentials
    {
        public WebCredentials(string userName, string password, string domain = null)
        {
            UserName = userName;
        }

        public string UserName { get; }
    }

    public class ImpersonatedUserId
    {
        public ConnectingIdType IdType { get; set; }
        public string Id { get; set; }
    }

    public class Mailbox
    {
        public string Address { get; set; }
    }

    /// <summary>
    /// A well-known folder of a mailbox, or any folder by its path relative to the store.
    /// </summary>
    public class FolderId
    {
        public FolderId(WellKnownFolderName folderName, Mailbox mailbox = null)
        {
            FolderName = folderName;
            Mailbox = mailbox;
        }

        internal FolderId(string uniqueId)
        {
            UniqueId = uniqueId;
        }

        public WellKnownFolderName? FolderName { get; }
        public Mailbox Mailbox { get; }
        public string UniqueId { get; }
        public override string ToString() => UniqueId ?? FolderName.ToString();
    }

    /// <summary>
    /// The path of the .eml file relative to the store.
    /// </summary>
    public class ItemId
    {
        internal ItemId(string uniqueId)
        {
            UniqueId = uniqueId;
        }

        public string UniqueId { get; }
        public override string ToString() => UniqueId;
    }

    public class ExchangeService
    {
        public ExchangeService(ExchangeVersion version) { }

        /// <summary>
        /// The mailbox store: a file URI or an absolute local path.
        /// </summary>
        public Uri Url { get; set; }
        public ExchangeCredentials Credentials { get; set; }
        public ImpersonatedUserId ImpersonatedUserId { get; set; }

        internal string getStore()
        {
            if (!Url.IsFile || !Directory.Exists(Url.LocalPath)) throw new DirectoryNotFoundException("No mailbox store at " + Url);
            return Url.LocalPath;
        }

        internal string getPath(FolderId id)
        {
            if (id.UniqueId != null) return Path.Combine(getStore(), id.UniqueId);
            string mailbox = id.Mailbox?.Address ?? ImpersonatedUserId?.Id ?? (Credentials as WebCredentials)?.UserName;
            string dir = Path.Combine(getStore(), mailbox, id.FolderName.ToString());
            Directory.CreateDirectory(dir);
            return dir;
        }

        internal string getUniqueId(string path) => Path.GetRelativePath(Url.LocalPath, path).Replace('\\', '/');

        public FindFoldersResults FindFolders(FolderId parentFolderId, FolderView view)
        {
            IEnumerable<string> dirs = Directory.GetDirectories(getPath(parentFolderId)).OrderBy(d => d, StringComparer.Ordinal);
            return new FindFoldersResults(dirs.Select(d => new Folder(this, d, view.PropertySet)).ToList());
        }

        public FindItemsResults<Item> FindItems(FolderId parentFolderId, ItemView view)
        {
            return FindItems(parentFolderId, null, view);
        }

        public FindItemsResults<Item> FindItems(FolderId parentFolderId, SearchFilter filter, ItemView view)
        {
            List<Item> all = Item.listMails(getPath(parentFolderId))
                .Select(f => (Item)new EmailMessage(this, f))
                .Where(m => filter == null || filter.matches(m)).ToList();
            List<Item> page = all.Skip(view.Offset).Take(view.PageSize).ToList();
            int next = view.Offset + page.Count;
            return new FindItemsResults<Item>(page, next < all.Count, next);
        }
    }
}
