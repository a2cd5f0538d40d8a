using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using CyleNia.MiscSupport;

namespace CyleNia.XML
{
    /// <summary>
    /// Extension helpers that read and write XML settings without null checks at each call site:
    /// most readers take a null node and return the given default instead of throwing.
    /// </summary>
    public static class XmlHelper
    {
        /// <summary>
        /// An empty list that we can return from Enum to simplify the caller.
        /// </summary>
        private static readonly IEnumerable<XmlElement> EmptyList = new List<XmlElement>().AsReadOnly();

        /// <summary>
        /// Returns null both for a null array and for bytes that are not well-formed XML, so
        /// callers cannot tell the two cases apart.
        /// </summary>
        public static XmlDocument Get(byte[] raw)
        {
            if (raw == null)
            {
                return null;
            }
            XmlDocument result = new XmlDocument();
            using (MemoryStream documentStream = new MemoryStream(raw))
            {
                try
                {
                    // Any load failure is swallowed; the partly built document is discarded by
                    // setting the result to null.
                    result.Load(documentStream);
                }
                catch
                {
                    result = null;
                }
            }
            return result;
        }

        /// <summary>
        /// Loop through the sub-nodes.
        /// </summary>
        /// <param name="node">The nodes we want to loop over.</param>
        /// <returns>
        /// A collection of XmlElements.  Only XmlElements.
        /// </returns>
        public static IEnumerable<XmlElement> Enum(this XmlNode node)
        {
            if (node == null)
            {
                // Returns a shared read-only list, so callers must not try to add to what Enum
                // returns.
                return EmptyList;
            }
            List<XmlElement> result = new List<XmlElement>();
            // Text, comment and whitespace children are skipped; only elements are returned, in
            // document order.
            foreach (XmlNode n in node)
            {
                XmlElement e = n as XmlElement;
                if (e != null)
                {
                    result.Add(e);
                }
            }
            return result;
        }

        /// <summary>
        /// Index counts elements only, not all child nodes. For children text, A, comment, B, index
        /// 1 returns B.
        /// </summary>
        public static XmlElement Node(this XmlNode node, int index)
        {
            if (node == null)
            {
                return null;
            }
            if (index < 0)
            {
                return null;
            }
            foreach (XmlNode n in node)
            {
                XmlElement current = n as XmlElement;
                if (current != null)
                {
                    if (index == 0)
                    {
                        return current;
                    }
                    // Decremented only when an element is passed, so non-element nodes never use
                    // up an index.
                    index--;
                }
            }
            return null;
        }

        public static XmlElement Node(this XmlNode node, string index)
        {
            if (node == null)
            {
                return null;
            }
            // Returns the first child element with this name, or null if none matches.
            return node[index];
        }

        public static string Property(this XmlNode node, string name, string def = "")
        {
            if (node == null)
            {
                return def;
            }
            // Throws if node is an XmlNode kind whose Attributes is null, such as a text node.
            XmlAttribute n = node.Attributes[name];
            if (n == null)
            {
                return def;
            }
            return n.Value;
        }

        public static int Property(this XmlNode node, string name, int def)
        {
            // Parsed with the invariant culture and thousands separators allowed, so "1,234" reads
            // as 1234 whatever the user's locale is.
            if (ServerFormats.TryParse(node.Property(name, ""), out int value))
            {
                return value;
            }
            else
            {
                return def;
            }
        }

        public static long? PropertyInt(this XmlNode node, string name)
        {
            // Unlike the int overload, this parses with the current culture and does not accept
            // thousands separators.
            if (long.TryParse(node.Property(name, ""), out long value))
            {
                return value;
            }
            return null;
        }

        public static int? PropertyInt32(this XmlNode node, string name)
        {
            if (int.TryParse(node.Property(name, ""), out int value))
            {
                return value;
            }
            return null;
        }

        public static long Property(this XmlNode node, string name, long def)
        {
            return node.PropertyInt(name) ?? def;
        }

        public static bool Property(this XmlNode node, string name, bool def)
        {
            return node.PropertyBool(name) ?? def;
        }

        /// <summary>
        /// Accepts "0" and "1", "true" and "false" in any case, and any other integer, where
        /// nonzero means true. An empty or missing attribute gives null.
        /// </summary>
        public static bool? PropertyBool(this XmlNode node, string name)
        {
            string result = node.Property(name, "");
            if (result == "0")
            {
                return false;
            }
            else if (result == "1")
            {
                return true;
            }
            else if (bool.TryParse(result, out bool b))
            {
                return b;
            }
            else if (long.TryParse(result, out long l))
            {
                return (l != 0L);
            }
            return null;
        }

        public static Color Property(this XmlNode node, string name, Color def)
        {
            return node.PropertyColor(name) ?? def;
        }

        public static Color InvalidColor
        {
            get
            {
                // A marker value for callers; its alpha byte is zero, so this color is fully
                // transparent.
                return Color.FromArgb(0xBADBAD);
            }
        }

        public static Color? PropertyColor(this XmlNode node, string name)
        {
            if (ServerFormats.TryParse(node.Property(name, ""), out int value))
            {
                // Matching values reuse the named Color, so a round trip keeps names such as Red
                // instead of a bare ARGB value.
                return XmlHelper.SmartColor(value);
            }
            return null;
        }

        public static double Property(this XmlNode node, string name, double def)
        {
            return node.PropertyDouble(name) ?? def;
        }

        public static double? PropertyDouble(this XmlNode node, string name)
        {
            if (ServerFormats.TryParse(node.Property(name, ""), out double value))
            {
                return value;
            }
            return null;
        }

        public static E PropertyEnum<E>(this XmlNode node, string name, E def)
        {
            string value = node.Property(name, "");
            try
            {
                // Enum.Parse is case sensitive here and also accepts numeric strings, even ones
                // that match no defined member. Empty or unknown names fall back to def.
                return (E)System.Enum.Parse(typeof(E), value);
            }
            catch
            {
            }
            return def;
        }

        public static string Text(this XmlNode node, string def = "")
        {
            if (node == null)
            {
                return def;
            }
            return node.InnerText;
        }

        /// <summary>
        /// Get the element name of an XmlNode.
        /// </summary>
        /// <param name="node">The node we want to query.</param>
        /// <param name="def">What to return if the node is null.</param>
        /// <returns>The name of the node.</returns>
        public static string SafeName(this XmlNode node, string def = "")
        {
            if (node == null)
            {
                return def;
            }
            // LocalName drops any namespace prefix, so "x:Row" gives "Row".
            return node.LocalName;
        }

        public static decimal Property(this XmlNode node, string name, decimal def)
        {
            return node.PropertyDecimal(name) ?? def;
        }

        public static decimal? PropertyDecimal(this XmlNode node, string name)
        {
            if (ServerFormats.TryParse(node.Property(name, ""), out decimal value))
            {
                return value;
            }
            return null;
        }

        /// <summary>
        /// Looks for a culture-prefixed attribute first, then walks up through parent cultures. For
        /// UI culture fr-CA and name "Title" it tries "fr-CA_Title", then "fr_Title", then "Title".
        /// </summary>
        public static string PropertyForCulture(this XmlNode node, string name, string def = "")
        {
            for (
                System.Globalization.CultureInfo ci = System.Threading.Thread.CurrentThread.CurrentUICulture;
                ci != System.Globalization.CultureInfo.InvariantCulture;
                ci = ci.Parent
            )
            {
                string ciName = ci.Name;
                string result = node.Property(ciName + "_" + name, null);
                if (result != null)
                {
                    return result;
                }
            }
            return node.Property(name, def);
        }


        /// <summary>
        /// <para>
        /// Sometimes we have multiple versions of the same type of node. The UTILITY.XML
        /// typically has a "Generic" node and a "User" node. If both exist we prefer the
        /// user node.
        /// </para>
        /// <para>
        /// In the unlikely event that there are more than two candidates, this selects the
        /// last one to appear.
        /// </para>
        /// </summary>
        /// <param name="nodes">The candidates we want to compare.</param>
        /// <returns>The best candidate, or null if there are none.</returns>
        public static XmlNode Select(this List<XmlNode> nodes)
        {
            // Scans from the end, so later candidates win, which is how a "User" node overrides a
            // "Generic" one. Null entries are skipped.
            for (int i = nodes.Count - 1; i >= 0; i--)
            {
                if (nodes[i] != null)
                {
                    return nodes[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Select one of the many possible nodes and then enum it.
        /// </summary>
        /// <param name="nodes">
        /// See Select above.
        /// </param>
        /// <returns>
        /// See Enum above
        /// </returns>
        public static IEnumerable<XmlElement> Enum(this List<XmlNode> nodes)
        {
            // If every candidate is null, Select returns null and Enum returns the empty list.
            return Select(nodes).Enum();
        }

        /// <summary>
        /// Select one of the many possible nodes and then query it.
        /// </summary>
        /// <param name="nodes">
        /// See Select above.
        /// </param>
        /// <returns>
        /// See PropertyForCulture above.
        /// </returns>
        public static string PropertyForCulture(this List<XmlNode> nodes, string name, string def = "")
        {
            return Select(nodes).PropertyForCulture(name, def);
        }

        /// <summary>
        /// <para>
        /// For each node in the list look for indexed child node.
        /// </para>
        /// <para>
        /// The caller of this function is responsible for dealing with nulls that
        /// might have gotten inserted into the result.  I don't know what we should do
        /// if the node doesn't have the right sub nodes.  We could succeed but return an
        /// empty list.  We could fail and return null.  We could return a list that
        /// unexpected nulls, as described above.
        /// </para>
        /// </summary>
        /// <param name="nodes"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static List<XmlNode> Node(this List<XmlNode> nodes, int index)
        {
            List<XmlNode> result = new List<XmlNode>();
            // Throws on a null entry in nodes; entries that lack the indexed child are left out,
            // not added as null.
            foreach (XmlNode n in nodes)
            {
                XmlNode r = n.Node(index);
                if (r != null)
                {
                    result.Add(r);
                }
            }
            return result;
        }

        /// <summary>
        /// Same as the version with an int key, but using a string instead of an int so we
        /// can index by name instead of ordering.  
        /// </summary>
        public static List<XmlNode> Node(this List<XmlNode> nodes, string index)
        {
            List<XmlNode> result = new List<XmlNode>();
            foreach (XmlNode n in nodes)
            {
                XmlNode r = n.Node(index);
                if (r != null)
                {
                    result.Add(r);
                }
            }
            return result;
        }

        /// <summary>
        /// Select one of the many possible nodes and then query it.
        /// </summary>
        /// <param name="nodes">
        /// See Select above.
        /// </param>
        /// <returns>
        /// See Property above.
        /// </returns>
        public static string Property(this List<XmlNode> nodes, string name, string def = "")
        {
            return Select(nodes).Property(name, def);
        }

        public static int Property(this List<XmlNode> nodes, string name, int def)
        {
            return Select(nodes).Property(name, def);
        }

        public static bool Property(this List<XmlNode> nodes, string name, bool def)
        {
            return Select(nodes).Property(name, def);
        }

        public static Color Property(this List<XmlNode> nodes, string name, Color def)
        {
            return Select(nodes).Property(name, def);
        }

        public static double Property(this List<XmlNode> nodes, string name, double def)
        {
            return Select(nodes).Property(name, def);
        }


        /// <summary>
        /// Select one of the many possible nodes and then query it.
        /// </summary>
        /// <param name="nodes">
        /// See Select above.
        /// </param>
        /// <returns>
        /// See PropertyEnum above.
        /// </returns>
        public static E PropertyEnum<E>(this List<XmlNode> nodes, string name, E def)
        {
            return Select(nodes).PropertyEnum<E>(name, def);
        }

        /// <summary>
        /// Select one of the many possible nodes and then query it.
        /// </summary>
        /// <param name="nodes">
        /// See Select above.
        /// </param>
        /// <returns>
        /// See Text above.
        /// </returns>
        public static string Text(this List<XmlNode> nodes, string def = "")
        {
            return Select(nodes).Text(def);
        }

        /// <summary>
        /// Select one of the many possible nodes and then query it.
        /// </summary>
        /// <param name="nodes">
        /// See Select above.
        /// </param>
        /// <returns>
        /// See SafeName above.
        /// </returns>
        public static string SafeName(this List<XmlNode> nodes, string def = "")
        {
            return Select(nodes).SafeName(def);
        }


        /// <summary>
        /// Create a child node to this with the given XML element name.
        /// </summary>
        /// <param name="node">The node play with.</param>
        /// <param name="name">The XML element name to use in it's creation.</param>
        /// <returns>The new node.</returns>
        public static XmlElement NewNode(this XmlNode node, string name = "NODE")
        {
            if (node == null)
            {
                return null;
            }
            // The new element is created in the same document, as AppendChild requires.
            XmlElement n = node.OwnerDocument.CreateElement(name);
            node.AppendChild(n);
            return n;
        }

        public static XmlNode SetProperty(this XmlNode node, string name, string value)
        {
            // SetNamedItem replaces an attribute with the same name, so repeated calls overwrite
            // rather than duplicate.
            XmlAttribute a = node.OwnerDocument.CreateAttribute(name);
            a.Value = value;
            node.Attributes.SetNamedItem(a);
            return node;
        }

        public static XmlNode SetProperty(this XmlNode node, string name, Color value)
        {
            // Stored as a signed ARGB integer, which PropertyColor reads back through SmartColor.
            return node.SetProperty(name, value.ToArgb());
        }

        public static XmlNode SetProperty(this XmlNode node, string name, long value)
        {
            // Written as invariant digits, so every long reads back exactly through PropertyInt.
            return node.SetProperty(name, value.ToString(CultureInfo.InvariantCulture));
        }

        public static XmlNode SetProperty(this XmlNode node, string name, int value)
        {
            return node.SetProperty(name, ServerFormats.ToString(value));
        }

        public static XmlNode SetProperty(this XmlNode node, string name, decimal value)
        {
            // Decimal is converted to double before it is written, so digits beyond double
            // precision are lost.
            return node.SetProperty(name, ServerFormats.ToString((double)value));
        }

        public static XmlNode SetProperty(this XmlNode node, string name, double value)
        {
            return node.SetProperty(name, ServerFormats.ToString(value));
        }

        public static XmlNode SetProperty(this XmlNode node, string name, double? value)
        {
            return node.SetProperty(name, ServerFormats.ToString(value));
        }

        public static XmlNode SetProperty(this XmlNode node, string name, object value)
        {
            // Uses the current culture's ToString, so dates and other values written this way are
            // formatted by the user's locale.
            return node.SetProperty(name, value.ToString());
        }

        /// <summary>
        /// Color.FromArgb creates a new struct.  That takes a few nano seconds but doesn't allow
        /// us to use all the neat tricks Color can do.  So "smart" from a color saves us some
        /// resources by exploiting some neat tricks.
        /// </summary>
        /// <param name="argb"></param>
        /// <returns></returns>
        public static Color SmartColor(int argb)
        {
            if (_namedColorsByValue.TryGetValue(argb, out Color result))
            {
                return result;
            }
            return Color.FromArgb(argb);
        }

        /// <summary>
        /// Look up table of named colors, arranged by value.
        /// </summary>
        static readonly private Dictionary<int, Color> _namedColorsByValue;
        /// <summary>
        /// Initialize the _namedColorsByValue field.
        /// </summary>
        static XmlHelper()
        {

            _namedColorsByValue = new Dictionary<int, Color>();
            foreach (KnownColor knownColor in System.Enum.GetValues(typeof(KnownColor)))
            {
                Color c = Color.FromKnownColor(knownColor);
                // System colors are left out because their ARGB depends on the user's theme and
                // could collide with a fixed named color.
                if ((c.IsNamedColor) && !(c.IsSystemColor))
                {
                    // If several names share a value, the last one enumerated wins.
                    _namedColorsByValue[c.ToArgb()] = c;
                }
            }
        }

        public static XmlNode LoadFromString(string xmlString)
        {
            // Should the XmlNode be created from the document owner or a new one? Using own because
            // it's more generic, as this method returns only an XmlNode
            XmlNode result = null;
            try
            {
                // Create an XmlDocument
                XmlDocument xmlDoc = new XmlDocument();
                // Any parse error leaves result null, so callers get null for malformed or null
                // input.
                xmlDoc.LoadXml(xmlString);
                result = xmlDoc.DocumentElement;
            }
            catch (Exception)
            {
            }
            return result;
        }

        // This function takes the data and returns an XML Node
        public static XmlNode SerializeToXmlNode<T>(T data)
        {
            XmlSerializer ser = new XmlSerializer(typeof(T));
            using (StringWriter textWriter = new StringWriter())
            {
                using (XmlWriter xmlWriter = XmlWriter.Create(textWriter))
                {
                    ser.Serialize(xmlWriter, data);
                    // Read before the XmlWriter is disposed; this works because
                    // XmlSerializer.Serialize flushes the writer it is given.
                    return LoadFromString(textWriter.ToString());
                }
            }
        }

    }
}
