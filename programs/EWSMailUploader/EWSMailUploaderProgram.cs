namespace Belveza.Runtime.Wrappers.ExchangeWS.ExportImport.Import
{
    /// <summary>
    /// Uploads the .eml documents of an ELO folder tree into Exchange folders.
    /// </summary>
    public class EWSMailUploaderProgram
    {
        public static void Main(string[] args)
        {
            EWSMailUploaderConfig config = new EWSMailUploaderConfig();
            config.ReadArgs(args);
            EWSMailUploader.installConsoleAppender();
            new EWSMailUploader(config).upload();
        }
    }
}
