/*
 * Exports one Exchange mail at a time to disk, using the session's configuration and script
 * handler. ProcessEmailMessage loads the message with a property set built from the config and
 * passes a context to the session's handler. The handler can cancel the mail, turn off writing, or
 * pick a move folder. The method then writes the MIME as an .eml file, saves non-inline file
 * attachments beside it, and gathers metadata that XMLFileWriter.writeXml stores as an XML file.
 * Finally it may tag, move or soft-delete the mail on the server. escapeFileName makes every name
 * written here safe to use as a file name.
 */
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Collections.ObjectModel;
using Jurassic;
using static Belveza.Runtime.Wrappers.ExchangeWS.ExportImport.Import.IDocumentMailExchangeImporter;
using static Belveza.Runtime.Wrappers.ExchangeWS.ExportImport.EWSMailDownloader;
using System.Reflection;

namespace Belveza.Runtime.Wrappers.ExchangeWS.ExportImport
{
    public class EWSMailExporter
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Null when the exporter is built without a session; ProcessEmailMessage reads the
        /// session's script engine, handler, tag property and counters, so it cannot run with a
        /// null session.
        /// </summary>
        private EWSMailDownloadSession m_session = null;
        /// <summary>
        /// Taken from the session when one is given, otherwise a fresh default config, so m_config
        /// is never null after construction.
        /// </summary>
        private EWSMailDownloaderConfig m_config = null;
        
        public EWSMailExporter(EWSMailDownloadSession session = null )
        {
            m_session = session;
            if (m_session != null) m_config = m_session.getConfig();
            else m_config = new EWSMailDownloaderConfig();
        }

        /// <summary>
        /// The session is dereferenced throughout, so this needs an exporter built with a session.
        /// The target directory is checked before any server call, so an empty setting fails fast.
        /// Returns true when the mail has left the folder's search: moved, deleted, or newly tagged
        /// while tagged mails are skipped.
        /// </summary>
        public bool ProcessEmailMessage(EmailMessage msg, string folderPath, FolderId moveFolderId = null, int folderItemCount = 0, string mailboxAddress = null)
        {
            if (string.IsNullOrEmpty(m_config.getTargetDir()))
            {
                throw new ArgumentException("Target dir is empty. Cannot export mails");
            }

            if (log.IsInfoEnabled) log.Info("Processing mail " + msg.Subject + ", " + msg.Id);
            string filename = null;
            try
            {
                //Export Email to MIME.
                EWSJSDictionary metaData = new EWSJSDictionary(m_session.getScriptEngine());
                // IdOnly starts the set with just the id, so only the properties added below are
                // fetched by the single Load call.
                PropertySet ps = new PropertySet(BasePropertySet.IdOnly);
                // Four-digit year, then two digits each for month, day, hour, minute and second:
                // 14 characters with no separators, so the strings sort in time order.
                string dateformat = "yyyyMMddHHmmss";
                // Used as the tag only when the mail has no stored tag yet; an existing tag
                // replaces it further down.
                string taggingId = Guid.NewGuid().ToString();
                bool hasTag = false;
                bool tagged = false;

                ps.Add(ItemSchema.MimeContent);
                ps.Add(ItemSchema.InternetMessageHeaders);
                ps.Add(ItemSchema.Id);
                if (m_config.isDownloadAttachments()) ps.Add(ItemSchema.Attachments);
                if (m_config.isWriteMetaFiles())
                {
                    ps.Add(ItemSchema.Subject);
                    ps.Add(ItemSchema.DisplayTo);
                    ps.Add(ItemSchema.DisplayCc);
                    ps.Add(ItemSchema.DateTimeSent);
                    ps.Add(ItemSchema.DateTimeReceived);
                    ps.Add(ItemSchema.Importance);
                    ps.Add(EmailMessageSchema.IsRead);
                    ps.Add(EmailMessageSchema.From);
                    ps.Add(EmailMessageSchema.ToRecipients);
                    ps.Add(EmailMessageSchema.CcRecipients);
                    ps.Add(EmailMessageSchema.InternetMessageId);
                    ps.Add(ItemSchema.StoreEntryId);
                    ps.Add(ItemSchema.ConversationId);
                    ps.Add(EmailMessageSchema.Sender);
                    ps.Add(EmailMessageSchema.IsReadReceiptRequested);
                    ps.Add(ItemSchema.Sensitivity);
                    ps.Add(ItemSchema.ItemClass);
                }
                // Delete mode is chosen only by the prefix of the search folder name; it loads two
                // extra extended properties and also loads the tag property even when tagging is
                // off.
                bool deleteMode = m_session.getConfig().getSearchFolder().StartsWith("RecoverableItemsDeletions");
                ExtendedPropertyDefinition epdLastModifiedDate = null;
                ExtendedPropertyDefinition epdLastFolderId = null;
                if (deleteMode)
                {
                    epdLastModifiedDate = new ExtendedPropertyDefinition(0x3008, MapiPropertyType.SystemTime);
                    epdLastFolderId = new ExtendedPropertyDefinition(0x34BA, MapiPropertyType.Binary);
                    ps.Add(epdLastModifiedDate);
                    ps.Add(epdLastFolderId);
                }

                // Both operands are plain bools, so the non-short-circuit "|" gives the same
                // result as "||" here.
                if (m_config.isTagMails() | deleteMode)
                {
                    if (m_session.epdTag != null) ps.Add(m_session.epdTag);
                }

                // One server round trip fills every property in ps; later reads of msg use these
                // loaded values.
                msg.Load(ps);
                EWSMailDownloaderContext ctx = new EWSMailDownloaderContext(m_session.getScriptEngine(), msg, m_session.getDownloader(), m_session);
                ctx.setMoveFolder(moveFolderId);
                ctx.setMetaData(metaData);
                ctx.setDownload(true);
                // The handler sees the loaded message and the context before any file is written,
                // so it can set the ignore flag, the export flag or the move folder that the steps
                // below check.
                m_session.handler.handleItem(ctx);
                // Cancel execution of this.
                if (ctx.isIgnore())
                {
                    if (log.IsInfoEnabled) log.Info("Ignoring item " + msg.Subject + " due to ignore flag on context (scripting)");
                    return false;
                }
                string thisMailboxAddress = null;
                // Precedence for the mailbox address: the explicit argument, then the session's
                // mailbox, then the configured user name. The chosen value goes into the metadata
                // and into tagged file names.
                if (string.IsNullOrEmpty(mailboxAddress))
                {
                    if (m_session.getMailbox() != null)
                    {
                        metaData.Add("MailboxAddress", thisMailboxAddress = m_session.getMailbox().Address);
                    }
                    else
                    {
                        metaData.Add("MailboxAddress", thisMailboxAddress = m_config.getUserName());
                    }

                }
                else
                {
                    metaData.Add("MailboxAddress", thisMailboxAddress = mailboxAddress);
                }

                // Set only in delete mode. A mail outside the configured last-modified range
                // returns false before any file is written or any move or delete is done.
                if (epdLastModifiedDate != null)
                {
                    DateTime modDate = (DateTime)EWSUtils.getExtendedPropertyValue(msg.ExtendedProperties, epdLastModifiedDate);
                    string lastMod = modDate.ToString(dateformat);
                    metaData.Add("LastModified", lastMod);
                    if (m_config.getLastModifiedTimeRange() != null)
                    {
                        if (!EWSUtils.isInDateRange(modDate, m_config.getLastModifiedTimeRange()))
                        {
                            if (log.IsInfoEnabled) log.Info("\tSkipping mail. Not in modified date range (dat,dat1,dat2): " + lastMod); 
                            return false;
                        }
                    }
                }
                if (epdLastFolderId != null)
                {
                    byte[] folderIdArr = (byte[])EWSUtils.getExtendedPropertyValue(msg.ExtendedProperties, epdLastFolderId);
                    if (folderIdArr != null)
                    {
                        // Bytes are written as hex with the dashes removed, e.g. bytes 0x0A, 0xFF
                        // give "0AFF".
                        metaData.Add("LastFolderId", BitConverter.ToString(folderIdArr).Replace("-", ""));
                    }
                }
                string messageId = msg.Id.UniqueId;
                
                    // The default file name is the escaped UniqueId. It is replaced below when a
                    // tag property is in use.
                    string file = messageId.escapeFileName();
                // "|" binds tighter than "&&", so this reads (tagging or deleteMode) and a tag
                // property exists. An existing tag is reused, so exporting the same mail again
                // gives the same name "<tag>_<mailbox>", escaped. Otherwise the name is the
                // escaped UniqueId.
                if (m_config.isTagMails() | deleteMode && m_session.epdTag != null)
                {
                    string id = (string)EWSUtils.getExtendedPropertyValue(msg.ExtendedProperties, m_session.epdTag);
                    if (id != null)
                    {
                        taggingId = id;
                        hasTag = true;
                    }

                    file = (taggingId + "_" + thisMailboxAddress).escapeFileName();

                }
                // Every file for this mail (.eml, attachments, .xml) goes into _targetDir, so with
                // sub-directories each mail gets a folder named like its file.
                string targetDir = m_config.getTargetDir();

                string _targetDir = targetDir;
                if (m_config.isMakeSubDirs())
                {
                    _targetDir = Path.Combine(targetDir, file);
                    if (!Directory.Exists(_targetDir))
                    {
                        Directory.CreateDirectory(_targetDir);
                    }
                }

                // The handler may clear the export flag. Writing is then skipped, but the move or
                // delete below still runs.
                if (ctx.isExport())
                {
                    filename = Path.Combine(_targetDir, file + ".eml");

                    byte[] mimeContent = msg.MimeContent.Content;
                    // WriteAllBytes replaces an existing file, so exporting a tagged mail again
                    // overwrites the same "<tag>_<mailbox>.eml".
                    File.WriteAllBytes(filename, mimeContent);

                    List<string> attachmentNames = new List<string>();

                    if (m_config.isWriteMetaFiles())
                    {
                        // Walks whatever Load fetched above. Only entries that are
                        // PropertyDefinition are written; other definitions fail the "as" cast and
                        // are skipped.
                        Collection<PropertyDefinitionBase> loadedPropertyDefinitions = msg.GetLoadedPropertyDefinitions();
                        foreach (PropertyDefinitionBase loadedPropertyDefinition in loadedPropertyDefinitions)
                        {
                            PropertyDefinition propDefinition = loadedPropertyDefinition as PropertyDefinition;
                            if (propDefinition != null)
                            {
                                string propName = "invalid";
                                try
                                {
                                    propName = propDefinition.Name;
                                    // Keeps only the text after the first colon, e.g. "a:b"
                                    // becomes "b".
                                    if (propName.Contains(":")) propName = propName.Substring(propName.IndexOf(":") + 1);
                                    // Any casing of StoreEntryId is mapped to this one spelling,
                                    // so the ignore list and the XML key see the same name.
                                    if (string.Compare(propName, "StoreEntryId", true) == 0)
                                    {
                                        propName = "StoreEntryId";
                                    }
                                    object propValue = msg[propDefinition];
                                    // Address and header collections are turned into lists so the
                                    // list branch below joins them into one value.
                                    if (propValue is EmailAddressCollection)
                                    {
                                        EmailAddressCollection eac = (EmailAddressCollection)propValue;
                                        propValue = eac.ToList();
                                    }
                                    else if (propValue is InternetMessageHeaderCollection)
                                    {
                                        InternetMessageHeaderCollection headers = (InternetMessageHeaderCollection)propValue;
                                        propValue = headers.ToList();
                                    }



                                    // The ignore list is checked after the name has been trimmed
                                    // and normalised, so its entries must use the short names.
                                    if (m_config.getMetaFieldIgnoreList().Contains(propName))
                                    {
                                        continue;
                                    }
                                    // A byte array is also an IList, so it is excluded here to
                                    // reach the hex branch. Null elements are dropped and the rest
                                    // are joined with "¶", e.g. two recipients a and b give "a¶b".
                                    if (propValue is System.Collections.IList && !(propValue is byte[]))
                                    {
                                        System.Collections.IList list = (System.Collections.IList)propValue;
                                        List<string> vals = new List<string>();
                                        foreach (object m in list)
                                        {
                                            if (m == null) continue;
                                            else if (m is EmailAddress)
                                            {
                                                EmailAddress emm = (EmailAddress)m;
                                                vals.Add(emm.ToString());
                                            }
                                            else
                                            {
                                                vals.Add(m.ToString());
                                            }
                                        }
                                        metaData.Add(propName, string.Join("¶", vals.ToArray()));
                                    }
                                    else if (propValue != null)
                                    {
                                        if (propValue is DateTime)
                                        {
                                            propValue = ((DateTime)propValue).ToString(dateformat);
                                        }
                                        else if (propValue is byte[])
                                        {
                                            // Upper-case hex without dashes, the same form as
                                            // LastFolderId.
                                            propValue = BitConverter.ToString((byte[])propValue).ToUpper().Replace("-", "");
                                        }
                                        else
                                        {
                                            propValue = propValue.ToString();
                                        }
                                        metaData.Add(propName, propValue);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failing property is only logged; the loop goes on with the
                                    // next one, so one unreadable value does not stop the export.
                                    if (propName != null) log.Error("Error assigning property " + propName + " --> " + ex.Message);
                                }
                            }
                        }
                    }
                    // Only non-inline FileAttachment entries are saved; item attachments and
                    // inline files are skipped. Each Load call is a separate server request for
                    // the content.
                    if (m_config.isDownloadAttachments())
                    {
                        AttachmentCollection attachmentCollection = msg.Attachments;
                        foreach (Attachment loadedAttachment in attachmentCollection)
                        {
                            if (loadedAttachment is FileAttachment)
                            {
                                FileAttachment fileAttachment = (FileAttachment)loadedAttachment;
                                // The attachment name gets the mail's file name as a prefix and is
                                // escaped as a whole. Two attachments with the same name therefore
                                // map to one file, and the later one overwrites it.
                                string aFileName = (file + "_" + fileAttachment.Name).escapeFileName();
                                string attPath = Path.Combine(_targetDir, aFileName);
                                if (!fileAttachment.IsInline)
                                {
                                    fileAttachment.Load();
                                    mimeContent = fileAttachment.Content;
                                    // An attachment with no content is neither written nor listed
                                    // in the XML.
                                    if (mimeContent != null)
                                    {
                                        File.WriteAllBytes(attPath, mimeContent);
                                        attachmentNames.Add(aFileName);
                                    }
                                }
                            }
                        }
                    }
                    if (!string.IsNullOrEmpty(folderPath))
                    {
                        metaData.Add("FolderPath", folderPath);
                        // The last backslash-separated part becomes FolderName, e.g.
                        // "Inbox\Projects" gives "Projects".
                        string[] spl = folderPath.Split(new string[] { "\\" }, StringSplitOptions.None);
                        if (spl.Length > 0) metaData.Add("FolderName", spl[spl.Length - 1]);
                    }
                    metaData.Add("FolderItemCount", folderItemCount.ToString());
                    // The key is the configured tag name and the value is the existing or newly
                    // created tag, so the XML records the tag used in the file name.
                    metaData.Add(m_config.getTagName(), taggingId);
                    // Only tagging mode writes a tag, and only when none was stored; delete mode
                    // alone never tags. The update runs after the .eml and attachments are
                    // written, so a write failure leaves the mail untagged.
                    if (m_config.isTagMails() && !hasTag && m_session.epdTag != null)
                    {
                        msg.SetExtendedProperty(m_session.epdTag, taggingId);
                        msg.Update(ConflictResolutionMode.AutoResolve);
                        tagged = true;
                    }
                    if (m_config.isWriteMetaFiles())
                    {
                        // The metadata file name is the full .eml path plus ".xml", e.g. "x.eml"
                        // gives "x.eml.xml".
                        string metaFile = filename + ".xml";
                        XMLFileWriter.writeXml(metaData, metaFile, Path.GetFileName(filename), attachmentNames.ToArray());
                    }
                    m_session.incDownloadItems();
                    // The byte counter adds the size of the .eml only, not the attachments or the
                    // XML.
                    m_session.incTotalBytes(new FileInfo(filename).Length);
                }

                //delete mail
                if (ctx.getMoveFolder() != null)
                {
                    msg.Move(ctx.getMoveFolder());
                    return true;
                }
                else if (m_config.isDeleteMails())
                {
                    msg.Delete(DeleteMode.SoftDelete);
                    return true;
                }
                // Without a move or delete, true is returned only when this call wrote a new tag
                // and re-export is off.
                return tagged && !m_config.isReExport();
            }

            catch (Exception ex)
            {
                // If anything fails after the .eml was written in this call, that file is removed
                // before the exception is passed on; filename stays null when the failure came
                // before writing.
                if (filename != null) File.Delete(filename);
                throw ex;

            }
        }
       
    }
}
namespace Belveza.Runtime.Wrappers.ExchangeWS.ExportImport
{
    public static class Extensions
    {
        /// <summary>
        /// Ordinal case is ignored via string.Compare, and two nulls compare as equal.
        /// </summary>
        public static bool equalsIgnoreCase(this string strin, string comp)
        {
            return (string.Compare(strin, comp, true) == 0);
        }
        /// <summary>
        /// Replaces characters that are not allowed in file names with an underscore.
        /// </summary>
        public static string escapeFileName(this string fileName)
        {
            // Each of \ / ? : * < > | " becomes "_", e.g. "a/b:c" gives "a_b_c".
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            // Only these nine characters are replaced, one for one, so the result always has the
            // same length as the input.
            string illegalFileNameChars = "\\/?:*<>|\"";
            for (int i = 0; i < fileName.Length; ++i)
            {
                char chrFileName = fileName[i];

                if (illegalFileNameChars.IndexOf(chrFileName) != -1)
                {
                    sb.Append("_");
                }
                else
                {
                    sb.Append(chrFileName);
                }
            }
            return sb.ToString();
        }

    }
}
namespace Belveza.Runtime.Wrappers.ExchangeWS.ExportImport
{
    /// <summary>
    /// The XML holds a document element containing a metadata element with one key element per
    /// entry, then one docfilename element and one attfilename element per attachment.
    /// </summary>
    public class XMLFileWriter
    {

        public static void writeXml(EWSJSDictionary metaData, string metaFile, string docFileName, string[] attFiles)
        {

            System.Xml.XmlDocument xmldoc = new System.Xml.XmlDocument();
            System.Xml.XmlElement docels = (System.Xml.XmlElement)xmldoc.AppendChild(xmldoc.CreateElement("document"));
            System.Xml.XmlElement metab = (System.Xml.XmlElement)docels.AppendChild(xmldoc.CreateElement("metadata"));
            foreach (KeyValuePair<string, Object> kp in metaData.InnerDic)
            {
                System.Xml.XmlElement metaels = (System.Xml.XmlElement)metab.AppendChild(xmldoc.CreateElement("key"));
                object value = kp.Value;
                if (value == null) value = string.Empty;
                metaels.SetAttribute("name", kp.Key);
                // Every value is typed "String" whatever its source; null values are written as an
                // empty string.
                metaels.SetAttribute("type", "String");
                metaels.SetAttribute("value", value.ToString());
            }

            docels.AppendChild(xmldoc.CreateElement("docfilename")).InnerText = docFileName;
            foreach (string attFile in attFiles) docels.AppendChild(xmldoc.CreateElement("attfilename")).InnerText = attFile;

            // Save replaces any existing file at metaFile.
            xmldoc.Save(metaFile);

        }


    }
}
