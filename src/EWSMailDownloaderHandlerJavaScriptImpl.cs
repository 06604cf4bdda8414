/*
 * Handler that runs a user script: the constructor reads the file as UTF-8 and evaluates it once
 * on a new engine, and handleItem then calls the script's global handleItem function with each
 * context.
 */
using Jurassic;
using System.IO;
using System.Text;

namespace Belveza.Runtime.Wrappers.ExchangeWS.ExportImport
{
    public class EWSMailDownloaderHandlerJavaScriptImpl : EWSMailDownloaderHandler
    {
        private string m_scriptFile = null;
        private ScriptEngine m_se = null;
        public EWSMailDownloaderHandlerJavaScriptImpl(string scriptFile)
        {
            m_scriptFile = scriptFile;
            ScriptEngine se = new ScriptEngine();
            se.Evaluate(File.ReadAllText(scriptFile, Encoding.UTF8));
            m_se = se;
        }

        public ScriptEngine ScriptEngine
        {
            get => m_se;
        }

        public void handleItem(EWSMailDownloaderContext ctx)
        {
            m_se.CallGlobalFunction("handleItem", ctx);
        }
    }
}
