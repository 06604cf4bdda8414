// Stand-in for the EWS Managed API and an Exchange mailbox, kept in a folder: property
// definitions and extended properties. A mail's extended properties are kept in "<name>.eml.props"
// beside it, a folder's in "folder.props" inside its directory; one line per property holds
// key, MAPI type and value, separated by tabs.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum MapiPropertyType { String, SystemTime, Binary, Boolean, Integer }

    public enum BasePropertySet { IdOnly, FirstClassProperties }

    public abstract class PropertyDefinitionBase { }

    /// <summary>
    /// A property whose value the mail's MIME content gives (see Item.getValue).
    /// </summary>
    public class PropertyDefinition : PropertyDefinitionBase
    {
        internal PropertyDefinition(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class ExtendedPropertyDefinition : PropertyDefinitionBase
    {
        public ExtendedPropertyDefinition(int tag, MapiPropertyType mapiType)
        {
            Tag = tag;
            MapiType = mapiType;
        }

        public ExtendedPropertyDefinition(Guid propertySetId, string name, MapiPropertyType mapiType)
        {
            PropertySetId = propertySetId;
            Name = name;
            MapiType = mapiType;
        }

        public int? Tag { get; }
        public Guid? PropertySetId { get; }
        public string Name { get; }
        public MapiPropertyType MapiType { get; }

        internal string getKey() => Tag.HasValue ? "0x" + Tag.Value.ToString("X4") : PropertySetId + ":" + Name;

        internal static ExtendedPropertyDefinition fromKey(string key, MapiPropertyType type)
        {
            if (key.StartsWith("0x")) return new ExtendedPropertyDefinition(int.Parse(key.Substring(2), NumberStyles.HexNumber), type);
            int colon = key.IndexOf(':');
            return new ExtendedPropertyDefinition(Guid.Parse(key.Substring(0, colon)), key.Substring(colon + 1), type);
        }

        public override bool Equals(object obj) => obj is ExtendedPropertyDefinition other && other.getKey() == getKey() && other.MapiType == MapiType;
        public override int GetHashCode() => getKey().GetHashCode();
    }

    public static class ItemSchema
    {
        public static readonly PropertyDefinition MimeContent = new PropertyDefinition("MimeContent");
        public static readonly PropertyDefinition InternetMessageHeaders = new PropertyDefinition("InternetMessageHeaders");
        public static readonly PropertyDefinition Id = new PropertyDefinition("Id");
        public static readonly PropertyDefinition Attachments = new PropertyDefinition("Attachments");
        public static readonly PropertyDefinition Subject = new PropertyDefinition("Subject");
        public static readonly PropertyDefinition DisplayTo = new PropertyDefinition("DisplayTo");
        public static readonly PropertyDefinition DisplayCc = new PropertyDefinition("DisplayCc");
        public static readonly PropertyDefinition DateTimeSent = new PropertyDefinition("DateTimeSent");
        public static readonly PropertyDefinition DateTimeReceived = new PropertyDefinition("DateTimeReceived");
        public static readonly PropertyDefinition Importance = new PropertyDefinition("Importance");
        public static readonly PropertyDefinition StoreEntryId = new PropertyDefinition("StoreEntryId");
        public static readonly PropertyDefinition ConversationId = new PropertyDefinition("ConversationId");
        public static readonly PropertyDefinition Sensitivity = new PropertyDefinition("Sensitivity");
        public static readonly PropertyDefinition ItemClass = new PropertyDefinition("ItemClass");
    }

    public static class EmailMessageSchema
    {
        public static readonly PropertyDefinition IsRead = new PropertyDefinition("IsRead");
        public static readonly PropertyDefinition From = new PropertyDefinition("From");
        public static readonly PropertyDefinition Sender = new PropertyDefinition("Sender");
        public static readonly PropertyDefinition ToRecipients = new PropertyDefinition("ToRecipients");
        public static readonly PropertyDefinition CcRecipients = new PropertyDefinition("CcRecipients");
        public static readonly PropertyDefinition InternetMessageId = new PropertyDefinition("InternetMessageId");
        public static readonly PropertyDefinition IsReadReceiptRequested = new PropertyDefinition("IsReadReceiptRequested");
    }

    public static class FolderSchema
    {
        public static readonly PropertyDefinition DisplayName = new PropertyDefinition("DisplayName");
        public static readonly PropertyDefinition TotalCount = new PropertyDefinition("TotalCount");
    }

    public class PropertySet : List<PropertyDefinitionBase>
    {
        /// <summary>
        /// basePropertySet is ignored in this stub, so the set holds only the definitions added to
        /// the list. In EWS, FirstClassProperties also brings the item's first-class properties.
        /// </summary>
        public PropertySet(BasePropertySet basePropertySet) { }
    }

    public class ExtendedProperty
    {
        internal ExtendedProperty(ExtendedPropertyDefinition propertyDefinition, object value)
        {
            PropertyDefinition = propertyDefinition;
            Value = value;
        }

        public ExtendedPropertyDefinition PropertyDefinition { get; }
        public object Value { get; }
    }

    public class ExtendedPropertyCollection : Collection<ExtendedProperty> { }

    /// <summary>
    /// Reads and writes the property file of a mail or a folder.
    /// </summary>
    internal static class PropertyFile
    {
        internal static Dictionary<string, ExtendedProperty> read(string file)
        {
            var result = new Dictionary<string, ExtendedProperty>();
            if (!File.Exists(file)) return result;
            foreach (string line in File.ReadAllLines(file).Where(l => l.Length > 0))
            {
                string[] cols = line.Split('\t', 3);
                MapiPropertyType type = Enum.Parse<MapiPropertyType>(cols[1]);
                result[cols[0]] = new ExtendedProperty(ExtendedPropertyDefinition.fromKey(cols[0], type), parse(type, cols[2]));
            }
            return result;
        }

        internal static void write(string file, Dictionary<string, ExtendedProperty> properties)
        {
            File.WriteAllLines(file, properties.Select(p => p.Key + "\t" + p.Value.PropertyDefinition.MapiType + "\t" + format(p.Value.Value)));
        }

        private static object parse(MapiPropertyType type, string text)
        {
            switch (type)
            {
                case MapiPropertyType.SystemTime: return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                case MapiPropertyType.Binary: return Convert.FromBase64String(text);
                case MapiPropertyType.Boolean: return bool.Parse(text);
                case MapiPropertyType.Integer: return int.Parse(text, CultureInfo.InvariantCulture);
                default: return text;
            }
        }

        private static string format(object value)
        {
            if (value is DateTime date) return date.ToString("o", CultureInfo.InvariantCulture);
            if (value is byte[] bytes) return Convert.ToBase64String(bytes);
            if (value is bool flag) return flag ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
