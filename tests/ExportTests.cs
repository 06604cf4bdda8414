using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Belveza.Runtime.Wrappers.ExchangeWS.ExportImport.Tests
{
    public class ExportTests
    {
        [Fact]
        public void ExportWritesTheMailAndItsMetadataAndTagsIt()
        {
            using TestStore s = new TestStore();
            string mail = s.addMail("", "hello");

            Assert.Equal(0, s.export("-metafiles", "-tagmails"));

            string file = Assert.Single(s.exported());
            string tag = file.Substring(0, file.IndexOf('_'));
            Assert.Equal(tag + "_user@example.com.eml", file);
            Assert.Equal(File.ReadAllText(mail), File.ReadAllText(Path.Combine(s.outDir, file)));
            string xml = File.ReadAllText(Path.Combine(s.outDir, file + ".xml"));
            Assert.Contains("name=\"Subject\" type=\"String\" value=\"hello\"", xml);
            Assert.Contains("name=\"ECMObjectID\" type=\"String\" value=\"" + tag + "\"", xml);
            Assert.Contains(tag, File.ReadAllText(mail + ".props"));

            // A domain\user name without a mailbox address ends up escaped in the file name.
            Directory.Move(Path.Combine(s.store, "user@example.com"), Path.Combine(s.store, "EXAMPLE\\user"));
            s.export("-tagmails", "-reexport", "-username", "EXAMPLE\\user");
            Assert.Contains(tag + "_EXAMPLE_user.eml", s.exported());
        }

        [Fact]
        public void TaggedMailsAreSkippedUnlessReexported()
        {
            using TestStore s = new TestStore();
            s.addMail("", "a");
            s.export("-tagmails");
            string first = Assert.Single(s.exported());
            File.Delete(Path.Combine(s.outDir, first));

            s.export("-tagmails");
            Assert.Empty(s.exported());

            s.export("-tagmails", "-reexport");
            Assert.Equal(new[] { first }, s.exported());
        }

        [Fact]
        public void MaxItemsAndMaxBytesEndTheRun()
        {
            using TestStore s = new TestStore();
            foreach (string name in new[] { "a", "b", "c" }) s.addMail("", name, 2000);

            s.export("-maxitems", "2");
            Assert.Equal(2, s.exported().Length);

            Directory.Delete(s.outDir, true);
            s.export("-maxbytes", "1500");
            Assert.Single(s.exported());
        }

        [Fact]
        public void LastModifiedKeepsMailsInTheRange()
        {
            using TestStore s = new TestStore();
            File.SetLastWriteTime(s.addMail("", "old"), new DateTime(2019, 6, 1));
            File.SetLastWriteTime(s.addMail("", "mid"), new DateTime(2020, 6, 1));
            File.SetLastWriteTime(s.addMail("", "new"), new DateTime(2021, 6, 1));

            s.export("-lastmodified", "20200101...20201231");

            Assert.Equal(new[] { "user@example.com_Inbox_mid.eml.eml" }, s.exported());
        }

        [Fact]
        public void MoveFolderIsMadeAndReceivesTheExportedMails()
        {
            using TestStore s = new TestStore();
            s.addMail("", "a");

            s.export("-movefolder", "Inbox/Done/2026");

            Assert.Single(s.exported());
            Assert.Empty(s.mails("Inbox"));
            Assert.Equal(new[] { "a.eml" }, s.mails("Inbox/Done/2026"));

            // Moving shrinks the folder between pages of 10; no mail may be passed over.
            for (int i = 0; i < 11; i++) s.addMail("", "page" + i);
            s.export("-movefolder", "Inbox/Done/2026");
            Assert.Empty(s.mails("Inbox"));
        }

        [Fact]
        public void RecursiveExportSkipsHiddenFolders()
        {
            using TestStore s = new TestStore();
            s.addMail("Visible", "v");
            s.addMail("Secret", "h");
            File.WriteAllText(Path.Combine(s.inbox, "Secret", "folder.props"), "0x10F4\tBoolean\ttrue\n");

            s.export("-recursive");

            Assert.Equal(new[] { "user@example.com_Inbox_Visible_v.eml.eml" }, s.exported());
        }

        [Fact]
        public void ScriptIgnoresAFolderAndPutsMetadata()
        {
            using TestStore s = new TestStore();
            s.addMail("", "a");
            s.addMail("Skip", "b");
            string script = Path.Combine(s.dir, "hook.js");
            File.WriteAllText(script, "function handleItem(ctx) {\n" +
                "  if (ctx.isFolder() && ctx.getItemName() == 'Skip') ctx.setIgnore(true);\n" +
                "  if (ctx.isMail()) ctx.getMetaData().put('Reviewed', 'by ' + ctx.getItemName());\n}\n");

            s.export("-recursive", "-metafiles", "-scriptfile", script);

            string file = Assert.Single(s.exported());
            Assert.Contains("name=\"Reviewed\" type=\"String\" value=\"by a\"", File.ReadAllText(Path.Combine(s.outDir, file + ".xml")));
        }

        [Fact]
        public void StartWritesTheLogFileAndRefusesAMissingPassword()
        {
            using TestStore s = new TestStore();
            s.addMail("", "logged");
            string logFile = Path.Combine(s.dir, "run.log");

            Assert.Equal(0, s.export("-logfile", logFile));
            log4net.LogManager.ResetConfiguration(typeof(EWSMailDownloaderProgram).Assembly);
            Assert.Contains("Processing mail logged", File.ReadAllText(logFile));

            Directory.Delete(s.outDir, true);
            string[] noPassword = s.args().Where(a => a != "-password" && a != "secret").ToArray();
            Assert.Equal(1, EWSMailDownloaderProgram.Main(noPassword));
            Assert.Empty(s.exported());
        }
    }
}
