using System.IO;
using System.Text;
using System.Xml;
using Xunit;

namespace DotDiff.Tests {
    /// <summary>
    /// The node helpers of <see cref="DotDiff.XmlFunctions"/>.
    /// </summary>
    public class XmlFunctionsTests {
        #region Documents
        private const string Shop = "<shop>\n  <item>\n    <id>1</id>\n    <name>Tea</name>\n  </item>\n</shop>";
        #endregion

        #region Helpers
        /// <summary>
        /// Loads xml into a document and gives helpers built on its name table.
        /// </summary>
        private static XmlFunctions Load(string xml, out XmlDocument doc) {
            doc = new XmlDocument();
            doc.LoadXml(xml);
            return new XmlFunctions(new XmlNamespaceManager(doc.NameTable));
        }
        #endregion

        #region Tests
        [Fact]
        public void LocatesNodesByPathAndLine() {
            XmlFunctions functions = Load(Shop, out XmlDocument doc);
            XmlNode name = doc.SelectSingleNode("/shop/item/name");
            Assert.Equal("/shop/item/name", functions.GetXPath(name));
            Assert.Equal("/shop/item", functions.GetParentXPath("/shop/item/name"));
            Assert.Equal(4, functions.GetLineNumber(name, Shop));
            Assert.Equal("/shop/item/name", functions.GetXPath(4, Shop));
            Assert.Equal("", functions.GetXPath(40, Shop));
            Load("<shop><price>5</price></shop>", out XmlDocument other);
            Assert.Equal(-1, functions.GetLineNumber(other.DocumentElement.FirstChild, Shop));
        }

        [Fact]
        public void WritesIndentedXmlToStringAndFile() {
            Load("<shop><item>1</item></shop>", out XmlDocument doc);
            Assert.Equal("<shop>\n  <item>1</item>\n</shop>", XmlFunctions.WriteToString(doc).ReplaceLineEndings("\n"));
            string fileName = Path.GetTempFileName();
            XmlFunctions.SaveToFile(doc, fileName);
            string saved = File.ReadAllText(fileName, Encoding.UTF8);
            File.Delete(fileName);
            Assert.Equal("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<shop>\n  <item>1</item>\n</shop>", saved.ReplaceLineEndings("\n"));
        }
        #endregion
    }
}
