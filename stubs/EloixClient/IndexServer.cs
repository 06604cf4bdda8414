// Stand-in for the ELO Index Server client and an archive, kept in a folder. Each directory is a
// folder Sord and each other file a document Sord; "<file name>.xml" beside a file holds that
// document's index fields (document/metadata/key with name and value) and is no Sord itself.
// The guid of an entry is made from its path relative to the archive, so it stays the same
// across runs. FindByIndex.maskId is not checked by this stand-in. There is no login check.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace EloixClient.IndexServer
{
    public enum LockC { NO }

    public class SordZ
    {
        public SordZ(long bset)
        {
            this.bset = bset;
        }

        public long bset;
    }

    public static class SordC
    {
        public static readonly SordZ mbOnlyGuid = new SordZ(1);
        public static readonly SordZ mbLean = new SordZ(2);
        public static readonly SordZ mbMinDocVersion = new SordZ(4);
    }

    public class DocVersion
    {
        public string ext;
        public string url;
    }

    public class Sord
    {
        public string guid;
        public string name;
        public int type;
        public DocVersion docVersion;
    }

    public class ObjKey
    {
        public string name;
        public string[] data;
    }

    public class FindByIndex
    {
        public string maskId;
        public ObjKey[] objKeys;
    }

    public class FindChildren
    {
        public string parentId;
        public bool mainParent;
    }

    public class FindOptions
    {
        public int totalCount;
    }

    public class FindInfo
    {
        public FindByIndex findByIndex;
        public FindChildren findChildren;
        public FindOptions findOptions;
    }

    public class FindResult
    {
        public Sord[] sords;
        public bool moreResults;
        public string searchId;
    }

    /// <summary>
    /// The archive is a file URI or a local path of a folder.
    /// </summary>
    public class IXConnFactory
    {
        private readonly string archive;

        public IXConnFactory(string url, string appName, string version)
        {
            archive = Path.GetFullPath(url.StartsWith("file:") ? new Uri(url).LocalPath : url);
        }

        public IXConnection Create(string user, string password, string computerName, object connProps)
        {
            return CreateSso(computerName);
        }

        public IXConnection CreateSso(string computerName)
        {
            if (!Directory.Exists(archive)) throw new DirectoryNotFoundException("Archive not found: " + archive);
            return new IXConnection(new IXServicePortIFAuth(archive));
        }

        public void Done() { }
    }

    public class IXConnection
    {
        internal IXConnection(IXServicePortIFAuth ix)
        {
            Ix = ix;
        }

        public IXServicePortIFAuth Ix { get; }

        /// <summary>
        /// Logout does nothing in this stub, whereas the ELO client ends the session on the Index
        /// Server.
        /// </summary>
        public void Logout() { }
    }

    public class IXServicePortIFAuth
    {
        private readonly string archive;
        private readonly Dictionary<string, List<Sord>> searches = new Dictionary<string, List<Sord>>();

        internal IXServicePortIFAuth(string archive)
        {
            this.archive = archive;
        }

        /// <summary>
        /// objId is a guid, or "ARCPATH:" and a path whose first character is its separator.
        /// </summary>
        public Sord checkoutSord(string objId, SordZ sordZ, LockC lockZ)
        {
            // sordZ and lockZ are ignored in this stub: every Sord carries guid, name, type and,
            // for a document, docVersion, whereas the Index Server fills only the members the
            // SordZ selects.
            return toSord(getPath(objId));
        }

        public FindResult findFirstSords(FindInfo findInfo, int max, SordZ sordZ)
        {
            IEnumerable<string> found;
            if (findInfo.findChildren != null)
            {
                string parent = getPath(findInfo.findChildren.parentId);
                found = Directory.GetFileSystemEntries(parent).Where(e => !isIndexFile(e)).OrderBy(e => e, StringComparer.Ordinal);
            }
            else
            {
                ObjKey[] keys = findInfo.findByIndex?.objKeys ?? new ObjKey[0];
                // A key matches here only when the stored value equals one of its data entries
                // exactly, whereas ELO also accepts wildcard patterns in the data.
                found = entries().Where(e => File.Exists(e) && keys.All(readIndex(e).matches));
            }
            if (findInfo.findOptions != null && findInfo.findOptions.totalCount > 0) found = found.Take(findInfo.findOptions.totalCount);
            string searchId = Guid.NewGuid().ToString();
            searches[searchId] = found.Select(toSord).ToList();
            return findNextSords(searchId, 0, max, sordZ);
        }

        public FindResult findNextSords(string searchId, int idx, int max, SordZ sordZ)
        {
            List<Sord> all = searches[searchId];
            Sord[] page = all.Skip(idx).Take(max).ToArray();
            return new FindResult { sords = page, moreResults = idx + page.Length < all.Count, searchId = searchId };
        }

        public void findClose(string searchId)
        {
            searches.Remove(searchId);
        }

        private IEnumerable<string> entries()
        {
            return Directory.GetFileSystemEntries(archive, "*", SearchOption.AllDirectories).Where(e => !isIndexFile(e)).OrderBy(e => e, StringComparer.Ordinal);
        }

        private static bool isIndexFile(string path)
        {
            return path.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) && File.Exists(path.Substring(0, path.Length - 4));
        }

        private string getPath(string objId)
        {
            if (objId.StartsWith("ARCPATH:"))
            {
                string arcPath = objId.Substring("ARCPATH:".Length);
                string path = arcPath.Length <= 1 ? archive : Path.Combine(new[] { archive }.Concat(arcPath.Substring(1).Split(arcPath[0])).ToArray());
                if (!Directory.Exists(path) && !File.Exists(path)) throw new IOException("Entry not found: " + objId);
                return path;
            }
            string match = new[] { archive }.Concat(entries()).FirstOrDefault(e => guidOf(e) == objId);
            if (match == null) throw new IOException("Entry not found: " + objId);
            return match;
        }

        private string guidOf(string path)
        {
            string relative = Path.GetRelativePath(archive, path).Replace('\\', '/');
            return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(relative))).ToString().ToUpperInvariant();
        }

        private Sord toSord(string path)
        {
            Sord sord = new Sord { guid = guidOf(path) };
            if (Directory.Exists(path))
            {
                sord.name = Path.GetFileName(path);
                sord.type = 1;
            }
            else
            {
                sord.name = Path.GetFileNameWithoutExtension(path);
                sord.type = 254;
                // url is a file URI of the document itself in this stub, where the Index Server
                // gives a download URL.
                sord.docVersion = new DocVersion { ext = Path.GetExtension(path).TrimStart('.'), url = new Uri(path).AbsoluteUri };
            }
            return sord;
        }

        /// <summary>
        /// The index fields of a document, read from "<file name>.xml" beside it.
        /// </summary>
        private static IndexFields readIndex(string file)
        {
            IndexFields fields = new IndexFields();
            if (!File.Exists(file + ".xml")) return fields;
            XmlDocument doc = new XmlDocument();
            doc.Load(file + ".xml");
            foreach (XmlElement key in doc.SelectNodes("/document/metadata/key"))
            {
                fields[key.GetAttribute("name")] = key.GetAttribute("value");
            }
            return fields;
        }

        private class IndexFields : Dictionary<string, string>
        {
            internal bool matches(ObjKey key)
            {
                return TryGetValue(key.name, out string value) && key.data != null && key.data.Contains(value);
            }
        }
    }
}
