/*
 * Parses the command line into a config and returns 1 with a message when isValid is false.
 * Otherwise it sets up console logging and optional file logging, then runs download, purge or
 * both on one downloader that the using block disposes. Any exception is printed to standard error
 * and also gives exit code 1, while success gives 0.
 */
using System;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace Belveza.Runtime.Wrappers.ExchangeWS.ExportImport
{
    /// <summary>
    /// Exports the mails of a mailbox and, with -purge, purges those the ELO archive holds.
    /// </summary>
    public class EWSMailDownloaderProgram
    {
        public static int Main(string[] args)
        {
            try
            {
                EWSMailDownloaderConfig config = EWSMailDownloaderConfig.fromArgs(args);
                if (!config.isValid())
                {
                    Console.Error.WriteLine("ERROR: -username and -password are required");
                    return 1;
                }
                if (!config.isNoConsole()) EWSMailDownloader.installConsoleAppender();
                if (config.getLogFile() != null)
                {
                    PatternLayout layout = new PatternLayout("%-5p [%t]: %m%n");
                    layout.ActivateOptions();
                    FileAppender fileAppender = new FileAppender();
                    // A relative log path is resolved against the current working directory.
                    fileAppender.File = System.IO.Path.GetFullPath(config.getLogFile());
                    fileAppender.Layout = layout;
                    fileAppender.ActivateOptions();
                    BasicConfigurator.Configure(fileAppender);
                }
                using (EWSMailDownloader downloader = new EWSMailDownloader())
                {
                    downloader.setConfig(config);
                    // With both flags set, download runs before purge, inside the same downloader.
                    if (config.isDownload()) downloader.download();
                    if (config.isPurge()) downloader.purge();
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("ERROR: " + e);
                return 1;
            }
        }
    }
}
