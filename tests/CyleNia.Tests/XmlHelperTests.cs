/*
 * Exercises the XmlHelper extension methods on small XML inputs. It covers typed attribute readers
 * with defaults, element navigation, culture-prefixed lookup, the list overloads that read from
 * one selected node, and writers whose output is read back by the same readers. Tests share no
 * fields. The culture test changes the thread's CurrentUICulture and restores it in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using CyleNia.XML;
using Xunit;

namespace CyleNia.Tests
{
    /// <summary>
    /// Reading and writing XML settings.
    /// </summary>
    public class XmlHelperTests
    {
        [Fact]
        public void ReadSettings_TypedPropertiesFallBackToTheirDefaults()
        {
            // count has a thousands separator, big exceeds Int32, and name holds text that no
            // numeric reader can parse, which drives the fallback cases.
            XmlNode root = XmlHelper.LoadFromString(
                "<SETTINGS count=\"1,234\" big=\"9000000000\" ratio=\"0.25\" price=\"10.5\" on=\"TRUE\" off=\"0\"" +
                " many=\"7\" colour=\"-65536\" day=\"Friday\" name=\"Main\"/>");

            // The expected 1234 shows that the int reader accepts the grouped "1,234" rather than
            // returning the default 0.
            Assert.Equal(1234, root.Property("count", 0));
            Assert.Equal(9_000_000_000L, root.Property("big", 0L));
            Assert.Equal(0.25, root.Property("ratio", 0.0));
            Assert.Equal(10.5m, root.Property("price", 0m));
            Assert.True(root.Property("on", false));
            // The bool reader accepts the upper-case word TRUE and reads the digit 0 as false.
            Assert.False(root.Property("off", true));
            // PropertyBool returns a nullable: the number 7 reads as true, and the text Main gives
            // null rather than false.
            Assert.True(root.PropertyBool("many"));
            Assert.Null(root.PropertyBool("name"));
            Assert.Equal(Color.Red, root.Property("colour", Color.Black));
            Assert.Equal(DayOfWeek.Friday, root.PropertyEnum("day", DayOfWeek.Monday));
            // Text that names no enum member gives the supplied default.
            Assert.Equal(DayOfWeek.Monday, root.PropertyEnum("name", DayOfWeek.Monday));
            Assert.Equal("Main", root.Property("name"));

            // Each reader below gets a missing attribute, text, or the fraction 0.25 where it
            // cannot parse it, and returns the default or null instead of throwing.
            Assert.Equal("fallback", root.Property("missing", "fallback"));
            Assert.Equal(5, root.Property("name", 5));
            Assert.Equal(-1L, root.Property("ratio", -1L));
            Assert.Equal(Color.Black, root.Property("name", Color.Black));
            Assert.Null(root.PropertyInt32("ratio"));
            Assert.Null(root.PropertyDouble("missing"));
            Assert.Null(root.PropertyDecimal("name"));
        }

        [Fact]
        public void ReadSettings_NavigatesElementsAndToleratesNulls()
        {
            // A text node, a comment and a prefixed element sit among the children, so navigation
            // must skip non-elements.
            XmlDocument document = XmlHelper.Get(Encoding.UTF8.GetBytes(
                "<ROOT>text<!-- note --><A/><x:B xmlns:x=\"urn:x\"/><C>inner</C></ROOT>"));
            XmlNode root = document.DocumentElement;

            // Enum yields only element children, and SafeName gives B for x:B, without the prefix.
            Assert.Equal(new[] { "A", "B", "C" }, root.Enum().Select(element => element.SafeName()));
            Assert.Equal("B", root.Node(1).SafeName());
            // An index outside 0..2 returns null instead of throwing.
            Assert.Null(root.Node(3));
            Assert.Null(root.Node(-1));
            Assert.Equal("inner", root.Node("C").Text());
            Assert.Null(root.Node("D"));

            // The readers are extension methods, so calls on a null node return the supplied
            // default or an empty result.
            XmlNode none = null;
            Assert.Empty(none.Enum());
            Assert.Null(none.Node(0));
            Assert.Equal("empty", none.Text("empty"));
            Assert.Equal("unnamed", none.SafeName("unnamed"));
            Assert.Equal("default", none.Property("a", "default"));
            // Malformed XML or a null byte array makes the loaders return null instead of
            // throwing.
            Assert.Null(XmlHelper.Get(Encoding.UTF8.GetBytes("<broken")));
            Assert.Null(XmlHelper.Get(null));
            Assert.Null(XmlHelper.LoadFromString("<broken"));
        }

        [Fact]
        public void ReadSettings_PropertyForCultureWalksUpToParentCultures()
        {
            CultureInfo saved = CultureInfo.CurrentUICulture;
            try
            {
                // Keys take the form culture name, underscore, property. fr-CA has no key of its
                // own, so lookup falls back to its parent fr, while de-AT matches exactly.
                XmlNode node = XmlHelper.LoadFromString("<T fr_Title=\"Titre\" de-AT_Title=\"Titel\" Title=\"Title\"/>");
                CultureInfo.CurrentUICulture = new CultureInfo("fr-CA");
                Assert.Equal("Titre", node.PropertyForCulture("Title"));
                CultureInfo.CurrentUICulture = new CultureInfo("de-AT");
                Assert.Equal("Titel", node.PropertyForCulture("Title"));
                // Neither es-ES nor es has a key, so the unprefixed Title is used.
                CultureInfo.CurrentUICulture = new CultureInfo("es-ES");
                Assert.Equal("Title", node.PropertyForCulture("Title"));
                Assert.Equal("none", node.PropertyForCulture("Missing", "none"));
            }
            finally
            {
                CultureInfo.CurrentUICulture = saved;
            }
        }

        [Fact]
        public void ReadSettings_ListOverloadsReadTheLastCandidate()
        {
            XmlNode generic = XmlHelper.LoadFromString("<UTILITY size=\"1\" name=\"generic\" on=\"0\"><ROW a=\"g\"/></UTILITY>");
            XmlNode user = XmlHelper.LoadFromString(
                "<UTILITY size=\"2\" on=\"1\" ratio=\"0.5\" colour=\"-16776961\" day=\"Sunday\">user<ROW a=\"1\"/><ROW a=\"2\"/></UTILITY>");
            List<XmlNode> nodes = new List<XmlNode> { generic, user, null };

            // Select returns user, the last non-null entry. The scalar overloads read only that
            // node, so name, which only generic has, reads as empty.
            Assert.Same(user, XmlHelper.Select(nodes));
            Assert.Equal(2, nodes.Property("size", 0));
            Assert.Equal("", nodes.Property("name"));
            Assert.True(nodes.Property("on", false));
            Assert.Equal(0.5, nodes.Property("ratio", 0.0));
            Assert.Equal(Color.Blue, nodes.Property("colour", Color.Black));
            Assert.Equal(DayOfWeek.Sunday, nodes.PropertyEnum("day", DayOfWeek.Monday));
            // The text of user begins with its leading text node, so only the first four
            // characters are compared.
            Assert.Equal("user", nodes.Text().Substring(0, 4));
            Assert.Equal("UTILITY", nodes.SafeName());
            Assert.Equal(2, nodes.Enum().Count());

            List<XmlNode> candidates = new List<XmlNode> { generic, user };
            // Node("ROW") returns user's first ROW (a="1"), not generic's (a="g").
            Assert.Equal("1", candidates.Node("ROW").Property("a"));
            Assert.Single(candidates.Node(1));
            // A list holding only null selects nothing, and an empty list returns the default.
            Assert.Null(XmlHelper.Select(new List<XmlNode> { null }));
            Assert.Empty(new List<XmlNode> { null }.Enum());
            Assert.Equal("x", new List<XmlNode>().PropertyForCulture("a", "x"));
        }

        [Fact]
        public void WriteSettings_RoundTripThroughTheReaders()
        {
            XmlNode root = XmlHelper.LoadFromString("<SETTINGS/>");
            // NewNode appends the new element to root, as the ParentNode check confirms.
            XmlElement window = root.NewNode("WINDOW");
            // SetProperty returns the element, so calls chain. A null nullable writes an empty
            // attribute, and the boxed bool writes True.
            window.SetProperty("title", "Main")
                .SetProperty("count", 3)
                .SetProperty("big", 123456789L)
                .SetProperty("ratio", 0.5)
                .SetProperty("price", 2.25m)
                .SetProperty("colour", Color.Red)
                .SetProperty("none", (double?)null)
                .SetProperty("flag", (object)true);

            Assert.Same(root, window.ParentNode);
            // A colour is stored as its ARGB integer, so Red becomes -65536.
            Assert.Equal(
                "<WINDOW title=\"Main\" count=\"3\" big=\"123456789\" ratio=\"0.5\" price=\"2.25\" colour=\"-65536\" none=\"\" flag=\"True\" />",
                window.OuterXml);
            Assert.Equal(Color.Red, window.Property("colour", Color.Black));
            Assert.True(window.Property("flag", false));

            // Writing an existing name overwrites it, so the count stays at eight attributes.
            window.SetProperty("count", 4);
            Assert.Equal(4, window.Property("count", 0));
            Assert.Equal(8, window.Attributes.Count);
            // A tick count past double precision reads back exactly.
            window.SetProperty("ticks", 638400000000000001L);
            Assert.Equal(638400000000000001L, window.Property("ticks", 0L));
            // With no name NewNode creates NODE, and on a null parent it returns null.
            Assert.Equal("NODE", root.NewNode().Name);
            Assert.Null(((XmlNode)null).NewNode());
        }

        [Fact]
        public void WriteSettings_SmartColorPrefersNamedColors()
        {
            // SmartColor returns the named Color when the ARGB value matches one. Otherwise it
            // keeps the raw value unnamed.
            Assert.Equal("Red", XmlHelper.SmartColor(Color.Red.ToArgb()).Name);
            Assert.False(XmlHelper.SmartColor(0x12345678).IsNamedColor);
            Assert.Equal(0x12345678, XmlHelper.SmartColor(0x12345678).ToArgb());
        }

        [Fact]
        public void WriteSettings_SerializeToXmlNode()
        {
            // The root element takes the type name, and each property becomes a child element
            // holding its value as text.
            XmlNode node = XmlHelper.SerializeToXmlNode(new SampleSettings { Name = "main", Size = 3 });

            Assert.Equal("SampleSettings", node.SafeName());
            Assert.Equal("main", node.Node("Name").Text());
            Assert.Equal("3", node.Node("Size").Text());
        }

        /// <summary>A settings object for <see cref="XmlHelper.SerializeToXmlNode{T}"/>.</summary>
        public class SampleSettings
        {
            public string Name { get; set; }

            public int Size { get; set; }
        }
    }
}
