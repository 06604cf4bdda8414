// Stand-in for the EWS Managed API and an Exchange mailbox, kept in a folder: folders are
// directories, mails are .eml files whose properties are read from their MIME content.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using MimeKit;
using MimeKit.Utils;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum Importance { Low, Normal, High }

    /// <summary>
    /// What folders and mails share: the service, the path in the store and the extended
    /// properties of the property file.
    /// </summary>
    public abstract class ServiceObject
    {
        internal readonly ExchangeService service;
        internal string path;
        private Dictionary<string, ExtendedProperty> stored;

        internal ServiceObject(ExchangeService service, string path)
        {
            this.service = service;
            this.path = path;
        }

        public ExtendedPropertyCollection ExtendedProperties { get; } = new ExtendedPropertyCollection();

        internal abstract string getPropertyFile();

        internal Dictionary<string, ExtendedProperty> getStored()
        {
            return stored ??= path == null ? new Dictionary<string, ExtendedProperty>() : PropertyFile.read(getPropertyFile());
        }

        internal void loadExtended(IEnumerable<PropertyDefinitionBase> definitions)
        {
            stored = null;
            ExtendedProperties.Clear();
            foreach (ExtendedPropertyDefinition def in (definitions ?? Enumerable.Empty<PropertyDefinitionBase>()).OfType<ExtendedPropertyDefinition>())
            {
                object value = getExtendedValue(def);
                if (value != null) ExtendedProperties.Add(new ExtendedProperty(def, value));
            }
        }

        internal virtual object getExtendedValue(ExtendedPropertyDefinition def)
        {
            return getStored().TryGetValue(def.getKey(), out ExtendedProperty prop) && def.Equals(prop.PropertyDefinition) ? prop.Value : null;
        }
    }

    public class Folder : ServiceObject
    {
        private string displayName;

        public Folder(ExchangeService service) : base(service, null) { }

        internal Folder(ExchangeService service, string path, PropertySet propertySet) : base(service, path)
        {
            loadExtended(propertySet);
        }

        public static Folder Bind(ExchangeService service, FolderId id, PropertySet propertySet)
        {
            return new Folder(service, service.getPath(id), propertySet);
        }

        public FolderId Id => new FolderId(service.getUniqueId(path));

        public string DisplayName
        {
            get => displayName ?? Path.GetFileName(path);
            set => displayName = value;
        }

        public int TotalCount => Item.listMails(path).Count();

        internal override string getPropertyFile() => Path.Combine(path, "folder.props");

        public bool TryGetProperty(ExtendedPropertyDefinition def, out object value)
        {
            value = ExtendedProperties.FirstOrDefault(p => def.Equals(p.PropertyDefinition))?.Value;
            return value != null;
        }

        public void Save(FolderId parentFolderId)
        {
            path = Path.Combine(service.getPath(parentFolderId), DisplayName);
            Directory.CreateDirectory(path);
        }
    }

    public class Item : ServiceObject
    {
        private MimeMessage mime;
        private MimeContent mimeContent;
        private List<PropertyDefinitionBase> loaded = new List<PropertyDefinitionBase>();

        internal Item(ExchangeService service, string path) : base(service, path) { }

        internal static IEnumerable<string> listMails(string dir)
        {
            return Directory.GetFiles(dir).Where(f => f.EndsWith(".eml", StringComparison.OrdinalIgnoreCase)).OrderBy(f => f, StringComparer.Ordinal);
        }

        internal override string getPropertyFile() => path + ".props";

        public ItemId Id => path == null ? null : new ItemId(service.getUniqueId(path));

        public string Subject => (string)getValue(ItemSchema.Subject);

        public MimeContent MimeContent
        {
            get => mimeContent ?? new MimeContent("UTF-8", File.ReadAllBytes(path));
            set
            {
                mimeContent = value;
                mime = null;
            }
        }

        public AttachmentCollection Attachments => (AttachmentCollection)getValue(ItemSchema.Attachments);

        public object this[PropertyDefinition propertyDefinition] => getValue(propertyDefinition);

        public void Load(PropertySet propertySet)
        {
            loaded = new List<PropertyDefinitionBase>(propertySet);
            loadExtended(propertySet);
        }

        public Collection<PropertyDefinitionBase> GetLoadedPropertyDefinitions()
        {
            return new Collection<PropertyDefinitionBase>(loaded);
        }

        public void SetExtendedProperty(ExtendedPropertyDefinition def, object value)
        {
            ExtendedProperty prop = new ExtendedProperty(def, value);
            getStored()[def.getKey()] = prop;
            // Setting the same definition twice leaves two entries in ExtendedProperties in this
            // stub, while the stored map keeps the last value; EWS updates the existing entry
            // instead.
            ExtendedProperties.Add(prop);
        }

        public void Update(ConflictResolutionMode conflictResolutionMode)
        {
            PropertyFile.write(getPropertyFile(), getStored());
        }

        /// <summary>
        /// Move returns nothing in this stub and repoints this object at the moved file, whereas
        /// EWS returns the moved item as a new object.
        /// </summary>
        public void Move(FolderId destinationFolderId)
        {
            string target = Path.Combine(service.getPath(destinationFolderId), Path.GetFileName(path));
            if (File.Exists(getPropertyFile())) File.Move(getPropertyFile(), target + ".props");
            File.Move(path, target);
            path = target;
        }

        /// <summary>
        /// Moves the mail into RecoverableItemsDeletions of its own mailbox.
        /// </summary>
        public void Delete(DeleteMode deleteMode)
        {
            Mailbox mailbox = new Mailbox { Address = service.getUniqueId(path).Split('/')[0] };
            Move(new FolderId(WellKnownFolderName.RecoverableItemsDeletions, mailbox));
        }

        internal override object getExtendedValue(ExtendedPropertyDefinition def)
        {
            // PR_LAST_MODIFICATION_TIME
            if (def.Tag == 0x3008 && path != null) return File.GetLastWriteTime(path);
            return base.getExtendedValue(def);
        }

        /// <summary>
        /// The value of a property; one with no source in the MIME content is null.
        /// </summary>
        internal object getValue(PropertyDefinitionBase def)
        {
            // Values are given here whether or not Load asked for them, whereas EWS throws
            // ServiceObjectPropertyException for a property that was not loaded.
            if (def is ExtendedPropertyDefinition ext) return getExtendedValue(ext);
            mime ??= mimeContent == null ? MimeMessage.Load(path) : MimeMessage.Load(new MemoryStream(mimeContent.Content));
            switch (((PropertyDefinition)def).Name)
            {
                case "MimeContent": return MimeContent;
                case "Id": return Id;
                case "InternetMessageHeaders":
                    return new InternetMessageHeaderCollection(mime.Headers.Select(h => new InternetMessageHeader(h.Field, h.Value)).ToList());
                case "Attachments":
                    // Only MIME parts with a file name count, so an attached message (a
                    // MessagePart in MimeKit) is left out here, whereas EWS lists it as an
                    // ItemAttachment.
                    return new AttachmentCollection(mime.BodyParts.OfType<MimePart>().Where(p => p.FileName != null).Select(p => (Attachment)new FileAttachment(p)).ToList());
                case "Subject": return mime.Subject;
                case "DisplayTo": return display(mime.To);
                case "DisplayCc": return display(mime.Cc);
                case "DateTimeSent": return mime.Headers.Contains(HeaderId.Date) ? mime.Date.LocalDateTime : null;
                case "DateTimeReceived":
                    string received = mime.Headers[HeaderId.Received];
                    // In this stub the received time is the date after the last ';' of the first
                    // Received header, not the delivery time EWS reports. A mail with no such
                    // header, or an unparsable date, gives null.
                    if (received != null && DateUtils.TryParse(received.Substring(received.LastIndexOf(';') + 1), out DateTimeOffset date)) return date.LocalDateTime;
                    return null;
                case "Importance": return Enum.Parse<Importance>(mime.Importance.ToString());
                case "From": return address(mime.From.Mailboxes.FirstOrDefault());
                case "Sender": return address(mime.Sender ?? mime.From.Mailboxes.FirstOrDefault());
                case "ToRecipients": return addresses(mime.To);
                case "CcRecipients": return addresses(mime.Cc);
                case "InternetMessageId": return mime.Headers[HeaderId.MessageId]?.Trim();
                case "IsReadReceiptRequested": return mime.Headers.Contains(HeaderId.DispositionNotificationTo);
                // IsRead, StoreEntryId, ConversationId, Sensitivity, ItemClass and any other name
                // not listed give null in this stub, where EWS gives the mailbox's value.
                default: return null;
            }
        }

        private static string display(InternetAddressList list)
        {
            return string.Join("; ", list.Mailboxes.Select(m => string.IsNullOrEmpty(m.Name) ? m.Address : m.Name));
        }

        private static EmailAddress address(MailboxAddress mailbox)
        {
            return mailbox == null ? null : new EmailAddress(mailbox.Name, mailbox.Address);
        }

        private static EmailAddressCollection addresses(InternetAddressList list)
        {
            return new EmailAddressCollection(list.Mailboxes.Select(address).ToList());
        }
    }

    public class EmailMessage : Item
    {
        public EmailMessage(ExchangeService service) : base(service, null) { }

        internal EmailMessage(ExchangeService service, string path) : base(service, path) { }

        /// <summary>
        /// Writes a new mail, named by a new GUID, with its property file.
        /// </summary>
        public void Save(FolderId parentFolderId)
        {
            byte[] content = MimeContent.Content;
            path = Path.Combine(service.getPath(parentFolderId), Guid.NewGuid() + ".eml");
            File.WriteAllBytes(path, content);
            Update(ConflictResolutionMode.AutoResolve);
        }
    }

    public class MimeContent
    {
        public MimeContent(string characterSet, byte[] content)
        {
            // characterSet is dropped in this stub, while EWS keeps it in
            // MimeContent.CharacterSet.
            Content = content;
        }

        public byte[] Content { get; }
    }

    public abstract class Attachment
    {
        public string Name { get; protected set; }
    }

    public class FileAttachment : Attachment
    {
        private readonly MimePart part;

        internal FileAttachment(MimePart part)
        {
            this.part = part;
            Name = part.FileName;
            IsInline = string.Equals(part.ContentDisposition?.Disposition, ContentDisposition.Inline, StringComparison.OrdinalIgnoreCase);
        }

        public bool IsInline { get; }
        public byte[] Content { get; private set; }

        public void Load()
        {
            MemoryStream stream = new MemoryStream();
            part.Content?.DecodeTo(stream);
            Content = stream.ToArray();
        }
    }

    public class AttachmentCollection : Collection<Attachment>
    {
        internal AttachmentCollection(IList<Attachment> list) : base(list) { }
    }

    public class EmailAddress
    {
        internal EmailAddress(string name, string address)
        {
            Name = name;
            Address = address;
        }

        public string Name { get; }
        public string Address { get; }
        public override string ToString() => string.IsNullOrEmpty(Name) ? Address : Name + " <" + Address + ">";
    }

    public class EmailAddressCollection : Collection<EmailAddress>
    {
        internal EmailAddressCollection(IList<EmailAddress> list) : base(list) { }
    }

    public class InternetMessageHeader
    {
        internal InternetMessageHeader(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public string Value { get; }
        public override string ToString() => Name + ": " + Value;
    }

    public class InternetMessageHeaderCollection : Collection<InternetMessageHeader>
    {
        internal InternetMessageHeaderCollection(IList<InternetMessageHeader> list) : base(list) { }
    }
}
