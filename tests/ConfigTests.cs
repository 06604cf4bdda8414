using System.Diagnostics;
using Belveza.Runtime.Wrappers.ExchangeWS.ExportImport.Import;
using Xunit;

namespace Belveza.Runtime.Wrappers.ExchangeWS.ExportImport.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void DecryptPasswordReadsAValueMadeWithOpenssl()
        {
            // The command of the README.
            ProcessStartInfo start = new ProcessStartInfo("bash", new[] { "-c",
                "iv=$(openssl rand -hex 16); { printf %s \"$iv\" | xxd -r -p; printf %s 'p@ss wörd' | openssl enc -aes-256-cbc " +
                "-K cd3e7d7352a3a0a30553846602671652f2ba7549ec314b08da36fef64386a9b8 -iv \"$iv\"; } | base64 -w0 | sed 's/^/enc:/'" });
            start.RedirectStandardOutput = true;
            Process process = Process.Start(start);
            string encrypted = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();

            EWSMailUploaderConfig config = new EWSMailUploaderConfig();
            config.ReadArgs(new[] { "-password", encrypted, "-ixpass", "plain" });
            Assert.StartsWith("enc:", encrypted);
            Assert.Equal("p@ss wörd", config.getPassword());
            Assert.Equal("plain", config.getIxPass());
            Assert.Null(new EWSMailUploaderConfig().getIxPass());
        }

        [Fact]
        public void OptionsTakeAnyPrefixAndCaseAndTheLastValueWins()
        {
            string[] args = { "/UserName", "a", "-targetDIR", "t", "--username", "b", "--MaxItems", "3", "-RECURSIVE", "/sourceObjectId", "/x", "--Max", "7" };

            EWSMailDownloaderConfig download = EWSMailDownloaderConfig.fromArgs(args);
            Assert.Equal("b", download.getUserName());
            Assert.Equal("t", download.getTargetDir());
            Assert.Equal(3, download.getMaxItems());
            Assert.True(download.isRecursive());

            EWSMailUploaderConfig upload = new EWSMailUploaderConfig();
            upload.ReadArgs(args);
            Assert.Equal("b", upload.getUserName());
            Assert.Equal("/x", upload.SourceObjectId);
            Assert.Equal(7, upload.MaxElements);
        }
    }
}
