using System;
using System.IO;
using System.Linq;
using Belveza.Runtime.Wrappers.ExchangeWS.ExportImport.Import;
using Xunit;

namespace Belveza.Runtime.Wrappers.ExchangeWS.ExportImport.Tests
{
    public class PurgeUploadTests
    {
        [Fact]
        public void PurgeDeletesTheExportedMails()
        {
            using TestStore s = new TestStore();
            s.addMail("", "a");
            s.addMail("Sub", "b");
            // More mails than one page of 10, so deleting and tagging shrink the search between pages.
            for (int i = 0; i < 11; i++) s.addMail("", "page" + i);
            string[] all = s.mails("Inbox").Append("b.eml").OrderBy(m => m).ToArray();
            s.export("-recursive", "-metafiles", "-tagmails");
            Assert.Equal(13, s.exported().Length);

            Assert.Equal(0, s.export("-recursive", "-metafiles", "-tagmails", "-purge", "-ixurl", s.outDir, "-ixuser", "u", "-ixpass", "p", "-elomaskfield", "ECMObjectID"));

            Assert.Empty(s.mails("Inbox"));
            Assert.Empty(s.mails("Inbox/Sub"));
            Assert.Equal(all, s.mails("RecoverableItemsDeletions"));
        }

        [Fact]
        public void PurgeDeletesOnlyMailsWithExactlyOneArchiveHit()
        {
            using TestStore s = new TestStore();
            TestStore.tag(s.addMail("", "one"), "t1");
            TestStore.tag(s.addMail("", "none"), "t2");
            TestStore.tag(s.addMail("", "two"), "t3");
            s.addMail("", "untagged");
            foreach (var (doc, tag) in new[] { ("d1", "t1"), ("d3", "t3"), ("sub/d3", "t3") })
            {
                string path = Path.Combine(s.archive, doc + ".eml");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "Subject: x\r\n\r\nx\r\n");
                File.WriteAllText(path + ".xml", "<document><metadata><key name=\"ECMObjectID\" type=\"String\" value=\"" + tag + "\" /></metadata></document>");
            }

            EWSMailDownloader downloader = new EWSMailDownloader();
            downloader.setConfig(EWSMailDownloaderConfig.fromArgs(s.args("-ixurl", s.archive, "-elomaskfield", "ECMObjectID")));
            downloader.purge();

            Assert.Equal(new[] { "one.eml" }, s.mails("RecoverableItemsDeletions"));
            Assert.Equal(new[] { "none.eml", "two.eml", "untagged.eml" }, s.mails("Inbox"));
        }

        private static void upload(TestStore s)
        {
            Environment.SetEnvironmentVariable("TMP", Directory.CreateDirectory(Path.Combine(s.dir, "tmp")).FullName);
            string cwd = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(s.dir);
            try
            {
                EWSMailUploaderProgram.Main(new[] { "-ewsurl", s.store, "-username", "user@example.com", "-password", "secret",
                    "-ixurl", s.archive, "-sourceobjectid", "/Mails", "-targetfolderpath", "Inbox/Restored" });
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
            }
        }

        private static TestStore archiveWithMails()
        {
            TestStore s = new TestStore();
            Directory.CreateDirectory(Path.Combine(s.archive, "Mails", "Sub"));
            File.WriteAllText(Path.Combine(s.archive, "Mails", "a.eml"), "Subject: a\r\n\r\na\r\n");
            File.WriteAllText(Path.Combine(s.archive, "Mails", "notes.txt"), "not a mail");
            File.WriteAllText(Path.Combine(s.archive, "Mails", "Sub", "b.eml"), "Subject: b\r\n\r\nb\r\n");
            return s;
        }

        [Fact]
        public void UploadPutsTheArchiveMailsIntoMatchingFoldersAsRead()
        {
            using TestStore s = archiveWithMails();

            upload(s);

            string mail = Assert.Single(s.mails("Inbox/Restored"));
            Assert.Equal("Subject: a\r\n\r\na\r\n", File.ReadAllText(Path.Combine(s.inbox, "Restored", mail)));
            Assert.Contains("0x0E07\tInteger\t1", File.ReadAllText(Path.Combine(s.inbox, "Restored", mail + ".props")));
            Assert.Single(s.mails("Inbox/Restored/Sub"));
            Assert.Equal(2, File.ReadAllLines(Path.Combine(s.dir, "upload.ok.txt")).Length);
        }

        [Fact]
        public void UploadRerunSkipsWhatTheOkFileHolds()
        {
            using TestStore s = archiveWithMails();
            upload(s);
            File.WriteAllText(Path.Combine(s.archive, "Mails", "c.eml"), "Subject: c\r\n\r\nc\r\n");

            upload(s);

            Assert.Equal(2, s.mails("Inbox/Restored").Length);
            Assert.Single(s.mails("Inbox/Restored/Sub"));
        }
    }
}
