/*
 * Checks the XmlFunctions helpers on small in-memory documents. Load builds each helper set from a
 * namespace manager on that document's name table. The tests cover mapping between nodes, XPaths
 * and text lines; deleting by node or path; classifying nodes as value, group or object; copying
 * nodes into another document; and indented output to a string and a file.
 */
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
        /// <summary>
        /// The newlines and two-space indents make line numbers predictable: shop is 1, item 2, id
        /// 3, name 4.
        /// </summary>
        private const string Shop = "<shop>\n  <item>\n    <id>1</id>\n    <name>Tea</name>\n  </item>\n</shop>";
        #endregion

        #region Helpers
        /// <summary>
        /// Loads xml into a document and gives helpers built on its name table.
        /// </summary>
        private static XmlFunctions Load(string xml, out XmlDocument doc) {
            doc = new XmlDocument();
            doc.LoadXml(xml);
            // The manager shares doc's name table.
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
            // A node from another document that does not occur in Shop's text yields -1.
            Assert.Equal(-1, functions.GetLineNumber(other.DocumentElement.FirstChild, Shop));
        }

        [Fact]
        public void DeleteNodeRemovesANodeOrEmptiesTheDocument() {
            XmlFunctions functions = Load("<r><a>1</a><b>2</b></r>", out XmlDocument doc);
            functions.DeleteNode(doc.DocumentElement.FirstChild);
            // A path selecting nothing leaves the document unchanged.
            functions.DeleteNode(doc, "/r/c");
            Assert.Equal("<r><b>2</b></r>", doc.OuterXml);
            functions.DeleteNode(doc, "/r/b");
            Assert.Equal("<r></r>", doc.OuterXml);
            // Deleting the root element leaves the document with no DocumentElement.
            functions.DeleteNode(doc.DocumentElement);
            Assert.Null(doc.DocumentElement);
        }

        [Fact]
        public void TellsNodeKindsAndCopiesNodes() {
            // The children are a text value v, an empty e, a group g with a child element, a
            // record o with an attribute and child elements, and c holding CDATA.
            XmlFunctions functions = Load("<r><v>1</v><e /><g><a /></g><o k=\"x\"><id>1</id><n>Tea</n></o><c><![CDATA[a<b]]></c></r>", out XmlDocument doc);
            XmlNode group = functions.GetChildElement(doc.DocumentElement, "g");
            XmlNode record = functions.GetChildElement(doc.DocumentElement, "o");
            Assert.True(functions.IsValue(functions.GetChildElement(doc.DocumentElement, "v")));
            Assert.True(functions.IsValue(functions.GetChildElement(doc.DocumentElement, "e")));
            Assert.True(functions.IsGroup(group) && !functions.IsObject(group) && !functions.IsValue(group));
            Assert.True(functions.IsObject(record) && !functions.IsGroup(record));

            XmlDocument target = new XmlDocument();
            // This constructor also takes the id element name used by the copy helpers.
            XmlFunctions withId = new XmlFunctions("id", functions.NsMgr);
            // Copying into an empty document rebuilds the root and the record with its attribute
            // and id child, as asserted.
            withId.CopyNode(record.LastChild, target);
            Assert.Equal("<r><o k=\"x\"><id>1</id></o></r>", target.OuterXml);
            withId.CopyNodeWithId(record, target.DocumentElement);
            functions.CopyEntireNode(record, target.DocumentElement);
            // CopyNodeWithId appends the second child holding only o's attribute and id, and
            // CopyEntireNode then appends a full copy as the last child.
            Assert.Equal("<o k=\"x\"><id>1</id></o>", target.DocumentElement.ChildNodes[1].OuterXml);
            XmlNode copy = target.DocumentElement.LastChild;
            Assert.Equal(record.OuterXml, copy.OuterXml);
            Assert.True(functions.CompareAttributes(record, copy));
            // The record's attribute set differs from the attribute-less group.
            Assert.False(functions.CompareAttributes(record, group));
            functions.CopyEntireNode(functions.GetChildElement(doc.DocumentElement, "c"), target.DocumentElement);
            // The CDATA content comes out as escaped text.
            Assert.Equal("<c>a&lt;b</c>", target.DocumentElement.LastChild.OuterXml);
        }

        [Fact]
        public void WritesIndentedXmlToStringAndFile() {
            Load("<shop><item>1</item></shop>", out XmlDocument doc);
            // Output is indented by two spaces. ReplaceLineEndings normalizes the platform newline
            // before comparing.
            Assert.Equal("<shop>\n  <item>1</item>\n</shop>", XmlFunctions.WriteToString(doc).ReplaceLineEndings("\n"));
            string fileName = Path.GetTempFileName();
            XmlFunctions.SaveToFile(doc, fileName);
            // The file is read back as UTF-8 and deleted before the assertion, so a failing check
            // leaves no temp file behind.
            string saved = File.ReadAllText(fileName, Encoding.UTF8);
            File.Delete(fileName);
            Assert.Equal("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<shop>\n  <item>1</item>\n</shop>", saved.ReplaceLineEndings("\n"));
        }
        #endregion
    }
}
