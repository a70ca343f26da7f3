/*
 * Turns an object graph into an XmlDocument and reads it back as the same runtime types. Serialize
 * hands the root to WriteValue, which recurses through the graph. Each element gets a type
 * attribute from TestMeTypeConverter.TypeName, and its content is chosen in a fixed order of
 * checks: null, DataTable, dictionary, DateTime, text-like value, then public fields. Deserialize
 * loads the string and ReadValue walks the same shapes in a matching order. One
 * TestMeTypeConverter instance resolves every type name for that call and caches what it finds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;

namespace CustomXmlSerialization
{
    /// <summary>
    /// Write modes that callers pass; every mode writes the same format here.
    /// </summary>
    public static class WriteMode
    {
        public const int IncludeAllMembersAndTheirHierarchy = 8;
    }

    /// <summary>
    /// Writes an object graph as XML that CustomXmlDeserializer turns back into the same runtime
    /// types: every element carries its value's type; dictionaries hold item/key/value elements;
    /// a DataTable holds its own XML with schema; other classes hold their public fields.
    /// </summary>
    public class CustomXmlSerializer
    {
        public static class Options
        {
            public const int PrimitiveAndKnownTypes = 1;
        }

        public class SerializationOptions
        {
            public bool UseTypeCache;
            public bool UseGraphSerialization;
        }

        /// <summary>
        /// The graph becomes a single document element named rootName. That name, and every public
        /// field name below it, must be a valid XML element name, or CreateElement throws.
        /// </summary>
        public static XmlDocument Serialize(object obj, int mode, string rootName)
        {
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(WriteValue(doc, rootName, obj));
            return doc;
        }

        /// <summary>
        /// ReadValue uses the same test, so a type added here must survive a round trip through
        /// Convert.ToString and Convert.ChangeType with the invariant culture.
        /// </summary>
        internal static bool IsText(Type t)
        {
            return t == typeof(string) || t.IsPrimitive || t.IsEnum || t == typeof(decimal) || t == typeof(DateTime);
        }

        private static XmlElement WriteValue(XmlDocument doc, string name, object value)
        {
            XmlElement e = doc.CreateElement(name);
            if (value == null)
            {
                // A null has no type attribute; ReadValue checks this attribute before anything
                // else, so it never looks up a type for it.
                e.SetAttribute("null", "1");
                return e;
            }
            Type t = value.GetType();
            e.SetAttribute("type", TestMeTypeConverter.TypeName(t));
            if (value is DataTable table)
            {
                StringWriter sw = new StringWriter();
                // WriteSchema lets ReadXml rebuild the columns and their types. The table's XML is
                // stored as escaped text of this element, not as child elements.
                table.WriteXml(sw, XmlWriteMode.WriteSchema);
                e.InnerText = sw.ToString();
            }
            else if (value is IDictionary dict)
            {
                // Each entry becomes an item element holding a key element and a value element, in
                // the dictionary's own enumeration order; both are written recursively, so keys
                // and values keep their types.
                foreach (DictionaryEntry entry in dict)
                {
                    XmlElement item = doc.CreateElement("item");
                    item.AppendChild(WriteValue(doc, "key", entry.Key));
                    item.AppendChild(WriteValue(doc, "value", entry.Value));
                    e.AppendChild(item);
                }
            }
            else if (t == typeof(DateTime))
            {
                e.InnerText = ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            }
            else if (IsText(t))
            {
                // Base64 keeps characters that XML text cannot carry or would normalize (CR, NUL).
                string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                // For example, "a\r\nb" holds a CR and is written as the Base64 of its UTF-8 bytes
                // with base64="1", while "a\nb" stays plain text.
                if (text.IndexOf('\r') >= 0 || text.IndexOf('\0') >= 0)
                {
                    e.SetAttribute("base64", "1");
                    text = Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
                }
                e.InnerText = text;
            }
            else
            {
                // Only public instance fields are written, not properties or private fields.
                // Nothing tracks objects already written, so the graph must have no cycles.
                foreach (FieldInfo field in t.GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    e.AppendChild(WriteValue(doc, field.Name, field.GetValue(value)));
                }
            }
            return e;
        }
    }

    /// <summary>
    /// Reads what CustomXmlSerializer wrote. XML taken from shared memory may end in NUL characters.
    /// </summary>
    public class CustomXmlDeserializer
    {
        public static object Deserialize(string xml, int mode, TestMeTypeConverter converter)
        {
            XmlDocument doc = new XmlDocument();
            // Without this, a string value made only of spaces would load as empty text, because
            // whitespace-only text nodes would be dropped.
            doc.PreserveWhitespace = true;
            doc.LoadXml(xml.TrimEnd('\0'));
            // A null converter gets a fresh one, so its type cache lasts only for this call.
            return ReadValue(doc.DocumentElement, converter ?? new TestMeTypeConverter());
        }

        private static object ReadValue(XmlElement e, TestMeTypeConverter converter)
        {
            if (e.GetAttribute("null") == "1")
            {
                return null;
            }
            // FindType throws TypeLoadException for a name that no loaded assembly knows.
            Type t = converter.FindType(e.GetAttribute("type"));
            string text = e.InnerText;
            if (t == typeof(DataTable))
            {
                DataTable table = new DataTable();
                table.ReadXml(new StringReader(text));
                return table;
            }
            if (typeof(IDictionary).IsAssignableFrom(t))
            {
                // The dictionary type needs a public parameterless constructor. Add throws on a
                // key that appears twice.
                IDictionary dict = (IDictionary)Activator.CreateInstance(t);
                foreach (XmlNode item in e.ChildNodes)
                {
                    // Skips the whitespace text nodes that PreserveWhitespace keeps between items.
                    if (item is XmlElement)
                    {
                        dict.Add(ReadValue(item["key"], converter), ReadValue(item["value"], converter));
                    }
                }
                return dict;
            }
            if (e.GetAttribute("base64") == "1")
            {
                // Base64 is decoded before any parsing, so a CR or NUL in a string comes back as
                // written.
                text = Encoding.UTF8.GetString(Convert.FromBase64String(text));
            }
            if (t == typeof(DateTime))
            {
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            if (t.IsEnum)
            {
                // Takes the name that Convert.ToString wrote. A combined flags value written as
                // "A, B" parses back as well.
                return Enum.Parse(t, text);
            }
            if (CustomXmlSerializer.IsText(t))
            {
                // Uses the invariant culture, matching the write side: the double 1.5 is written
                // as "1.5" and read back as 1.5 on a machine of any culture.
                return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
            }
            // Needs a public parameterless constructor. Child elements that name no public field
            // are skipped, and fields with no element keep their default values.
            object obj = Activator.CreateInstance(t);
            foreach (XmlNode node in e.ChildNodes)
            {
                FieldInfo field = t.GetField(node.Name, BindingFlags.Public | BindingFlags.Instance);
                if (node is XmlElement && field != null)
                {
                    field.SetValue(obj, ReadValue((XmlElement)node, converter));
                }
            }
            return obj;
        }
    }

    /// <summary>
    /// Names types in the XML and finds them again among the loaded assemblies. A generic type is
    /// written as its definition's full name with its arguments in brackets, e.g.
    /// System.Collections.Generic.Dictionary`2[System.String,DbMigrate.CsvInfo].
    /// </summary>
    public class TestMeTypeConverter
    {
        private readonly Dictionary<string, Type> _cache = new Dictionary<string, Type>();

        /// <summary>
        /// Example: Dictionary&lt;string, List&lt;int&gt;&gt; gives
        /// System.Collections.Generic.Dictionary`2[System.String,System.Collections.Generic.List`1[System.Int32]],
        /// with each argument named by this same method.
        /// </summary>
        public static string TypeName(Type t)
        {
            if (!t.IsGenericType)
            {
                return t.FullName;
            }
            List<string> args = new List<string>();
            foreach (Type arg in t.GetGenericArguments())
            {
                args.Add(TypeName(arg));
            }
            return t.GetGenericTypeDefinition().FullName + "[" + string.Join(",", args) + "]";
        }

        /// <summary>
        /// Type.GetType with a name lacking an assembly finds only types of the calling assembly
        /// and the core library. The loop therefore asks each loaded assembly until one knows the
        /// name; an assembly not yet loaded is never searched.
        /// </summary>
        public Type FindType(string name)
        {
            Type found;
            if (_cache.TryGetValue(name, out found))
            {
                return found;
            }
            int open = name.IndexOf('[');
            if (open < 0)
            {
                found = Type.GetType(name);
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    found = found ?? asm.GetType(name);
                }
                if (found == null)
                {
                    throw new TypeLoadException("Unknown type " + name);
                }
            }
            else
            {
                // Split the bracketed arguments at the commas of this level only.
                List<Type> args = new List<Type>();
                int depth = 0, start = open + 1;
                // Trace for Dictionary`2[System.String,List`1[System.Int32]]: the loop stops
                // before the final ']'. The comma after System.String is at depth 0, so that name
                // is taken first. The '[' and ']' of List`1 raise and lower the depth, so its
                // inner text stays whole and becomes the last argument after the loop.
                for (int i = start; i < name.Length - 1; i++)
                {
                    depth += name[i] == '[' ? 1 : name[i] == ']' ? -1 : 0;
                    if (depth == 0 && name[i] == ',')
                    {
                        args.Add(FindType(name.Substring(start, i - start)));
                        start = i + 1;
                    }
                }
                args.Add(FindType(name.Substring(start, name.Length - 1 - start)));
                found = FindType(name.Substring(0, open)).MakeGenericType(args.ToArray());
            }
            // Plain names and generic names are both cached, including every argument resolved by
            // the recursive calls.
            _cache[name] = found;
            return found;
        }
    }
}
