using System;
using System.IO;
using System.Linq;
using Belveza.Runtime.Wrappers.ExchangeWS.ExportImport;
using Xunit;

// The programs read the working directory and TMP, which are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Belveza.Runtime.Wrappers.ExchangeWS.ExportImport.Tests
{
    /// <summary>
    /// A mailbox store, an export folder and an archive folder in a new temp folder.
    /// </summary>
    public class TestStore : IDisposable
    {
        public readonly string dir = Directory.CreateTempSubdirectory("ews").FullName;

        public string store => Directory.CreateDirectory(Path.Combine(dir, "store")).FullName;
        public string inbox => Path.Combine(store, "user@example.com", "Inbox");
        public string outDir => Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;
        public string archive => Directory.CreateDirectory(Path.Combine(dir, "archive")).FullName;

        public string addMail(string folder, string name, int bodySize = 10)
        {
            string path = Path.Combine(Directory.CreateDirectory(Path.Combine(inbox, folder)).FullName, name + ".eml");
            File.WriteAllText(path, "From: a@example.com\r\nTo: user@example.com\r\nSubject: " + name + "\r\n\r\n" + new string('x', bodySize) + "\r\n");
            return path;
        }

        public static void tag(string mailPath, string value)
        {
            File.WriteAllText(mailPath + ".props", "a75b9c74-894e-46f1-90d7-417f356b7817:ECMObjectID\tString\t" + value + "\n");
        }

        public string[] args(params string[] more)
        {
            return new[] { "-ewsurl", store, "-username", "user@example.com", "-password", "secret", "-targetdir", outDir, "-noconsole" }.Concat(more).ToArray();
        }

        public int export(params string[] more)
        {
            return EWSMailDownloaderProgram.Main(args(more));
        }

        public string[] exported()
        {
            return Directory.GetFiles(outDir, "*.eml", SearchOption.AllDirectories).Select(Path.GetFileName).OrderBy(f => f).ToArray();
        }

        public string[] mails(string folder)
        {
            string path = Path.Combine(store, "user@example.com", folder);
            return Directory.Exists(path) ? Directory.GetFiles(path, "*.eml").Select(Path.GetFileName).OrderBy(f => f).ToArray() : new string[0];
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }
    }
}
