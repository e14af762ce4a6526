/*
 * Drives XmlCompare the way a caller does: load the old and new documents, optionally set IdNode
 * or NsMgr, then call Compare, MergeAll, MergeNode, UpdateDifferences or GenerateDifferenceGraph,
 * and check Differences or the documents. Each test builds fresh instances through the Load
 * helpers, so no state is shared between tests. The shop pair yields exactly two differences once
 * records are matched by id. The link pair adds attributes, including xml:lang, to check that
 * graphs and merges reproduce the new document.
 */
using System.Linq;
using System.Xml;
using Xunit;

namespace DotDiff.Tests {
    /// <summary>
    /// The comparing jobs of <see cref="DotDiff.XmlCompare"/>, run the way a caller runs them.
    /// </summary>
    public class XmlCompareTests {
        #region Documents
        /// <summary>
        /// Against OldShop, item 1 renames Tea to Green tea, item 2 is unchanged and item 3 is new,
        /// which gives the two differences most tests expect.
        /// </summary>
        private const string OldShop = "<shop><item><id>1</id><name>Tea</name></item><item><id>2</id><name>Jam</name></item></shop>";
        private const string NewShop = "<shop><item><id>1</id><name>Green tea</name></item><item><id>2</id><name>Jam</name></item><item><id>3</id><name>Rice</name></item></shop>";
        /// <summary>
        /// In NewLinks, the paid value of the matched item changes, and a second item is added with
        /// another url and no xml:lang.
        /// </summary>
        private const string OldLinks = "<shop><item url=\"a/b\" xml:lang=\"en\"><paid>1</paid></item></shop>";
        private const string NewLinks = "<shop><item url=\"a/b\" xml:lang=\"en\"><paid>2</paid></item><item url=\"c/d\"><paid>3</paid></item></shop>";
        #endregion

        #region Helpers
        /// <summary>
        /// A compare with both documents loaded.
        /// </summary>
        private static XmlCompare Load(string oldXml, string newXml) {
            XmlCompare compare = new XmlCompare();
            compare.LoadOldDocXml(oldXml);
            compare.LoadNewDocXml(newXml);
            return compare;
        }
        /// <summary>
        /// A compare of the two shops with records matched by their id child.
        /// </summary>
        private static XmlCompare LoadShops() {
            XmlCompare compare = Load(OldShop, NewShop);
            compare.IdNode = "id";
            return compare;
        }
        /// <summary>
        /// A compare whose namespace manager maps prefix to uri, as a caller sets it up.
        /// </summary>
        private static XmlCompare LoadNamespaced(string prefix, string uri, string oldXml, string newXml) {
            XmlCompare compare = Load(oldXml, newXml);
            // The manager is built from OldDoc's name table, so it can only be created after the
            // documents are loaded.
            compare.NsMgr = new XmlNamespaceManager(compare.OldDoc.NameTable);
            compare.NsMgr.AddNamespace(prefix, uri);
            return compare;
        }
        #endregion

        #region Tests
        [Fact]
        public void CompareReportsDifferentAndMissingNodes() {
            // The price keeps its attribute but changes text, so it should be reported as
            // Different. The note exists only in the new document, so it should be reported as
            // Missing.
            XmlCompare compare = Load("<shop><price cur=\"EUR\">5</price></shop>", "<shop><price cur=\"EUR\">6</price><note>new</note></shop>");
            compare.Compare();
            Assert.Collection(compare.Differences,
                d => {
                    Assert.Equal(DiffType.Different, d.Difference);
                    Assert.Equal("/shop/price[@cur=\"EUR\"]", d.XPath);
                    // Assert.Same requires OldXml to be the very node inside OldDoc.
                    Assert.Same(compare.OldDoc.DocumentElement.FirstChild, d.OldXml);
                },
                d => {
                    Assert.Equal(DiffType.Missing, d.Difference);
                    Assert.Equal("/shop/note", d.XPath);
                    Assert.Null(d.OldXml);
                });
        }

        [Fact]
        public void IdNodeMatchesRecordsByTheirIdentifier() {
            XmlCompare compare = LoadShops();
            compare.Compare();
            // Item 2 has no entry. The added item 3 is reported once, at the item level, with the
            // id value as its XPath predicate.
            Assert.Equal(new[] { "/shop/item[id=\"1\"]/name", "/shop/item[id=\"3\"]" },
                compare.Differences.Select(d => d.XPath));
        }

        [Fact]
        public void CompareFromNodeComparesThatSubtreeOnly() {
            XmlCompare compare = LoadShops();
            // Only the first new item is compared, so the added item 3 outside that subtree is not
            // reported.
            compare.CompareFromNode(compare.NewDoc.DocumentElement.FirstChild);
            Assert.Equal(new[] { "/shop/item[id=\"1\"]/name" }, compare.Differences.Select(d => d.XPath));
        }

        [Fact]
        public void GenerateDifferenceGraphComparesAndRebuildsAncestors() {
            XmlCompare compare = LoadShops();
            // Compare is never called here, yet the graph still holds the differences. It keeps
            // item 1 with its id and changed name, and item 3 whole, and drops the unchanged item
            // 2.
            XmlDocument graph = compare.GenerateDifferenceGraph();
            Assert.Equal("<shop><item><id>1</id><name>Green tea</name></item><item><id>3</id><name>Rice</name></item></shop>",
                graph.OuterXml);
            XmlCompare links = Load(OldLinks, NewLinks);
            links.IdNode = "id";
            // Both link items differ, so the graph equals the entire new document, attributes
            // included.
            Assert.Equal(NewLinks, links.GenerateDifferenceGraph().OuterXml);
        }

        [Fact]
        public void MergeAllLeavesNothingToCompare() {
            XmlCompare compare = LoadShops();
            compare.Compare();
            // After merging, Differences is empty and OldDoc's text equals NewShop, so a second
            // Compare finds nothing.
            compare.MergeAll();
            Assert.Empty(compare.Differences);
            Assert.Equal(NewShop, compare.OldDoc.OuterXml);
            compare.Compare();
            Assert.Empty(compare.Differences);
            XmlCompare links = Load(OldLinks, NewLinks);
            links.Compare();
            links.MergeAll();
            Assert.Equal(NewLinks, links.OldDoc.OuterXml);
        }

        [Fact]
        public void MergeNodeIsRemovedByUpdateDifferences() {
            XmlCompare compare = LoadShops();
            compare.Compare();
            DiffInstance changed = compare.Differences[0];
            // MergeNode changes OldDoc but leaves the entry in Differences until UpdateDifferences
            // runs.
            compare.MergeNode(changed);
            Assert.Contains(changed, compare.Differences);
            compare.UpdateDifferences();
            Assert.Equal(new[] { "/shop/item[id=\"3\"]" }, compare.Differences.Select(d => d.XPath));
            Assert.Equal("Green tea", compare.OldDoc.SelectSingleNode("/shop/item[id=\"1\"]/name").InnerText);
        }

        [Fact]
        public void NamespacedDocumentsUseTheManagersPrefixes() {
            string oldXml = "<p:shop xmlns:p=\"urn:p\"><p:item><p:id>1</p:id><p:name>Tea</p:name></p:item></p:shop>";
            string newXml = "<p:shop xmlns:p=\"urn:p\"><p:item><p:id>1</p:id><p:name>Green tea</p:name></p:item><p:extra>x</p:extra></p:shop>";
            XmlCompare prefixed = LoadNamespaced("p", "urn:p", oldXml, newXml);
            prefixed.Compare();
            // Paths are written with the prefix registered in the manager.
            Assert.Equal(new[] { "/p:shop/p:item/p:name", "/p:shop/p:extra" }, prefixed.Differences.Select(d => d.XPath));
            // A namespace missing from the manager is selected by its uri.
            XmlCompare unregistered = Load(oldXml, newXml);
            unregistered.Compare();
            Assert.Equal(2, unregistered.Differences.Count);
            // Merging through uri-selected paths also converges, since a recompare finds nothing.
            unregistered.MergeAll();
            unregistered.Compare();
            Assert.Empty(unregistered.Differences);

            // The shops use a default namespace with no prefix, so both IdNode and the expected
            // paths use the manager's s prefix.
            XmlCompare compare = LoadNamespaced("s", "urn:s", OldShop.Replace("<shop>", "<shop xmlns=\"urn:s\">"),
                NewShop.Replace("<shop>", "<shop xmlns=\"urn:s\">"));
            compare.IdNode = "s:id";
            compare.Compare();
            Assert.Equal(new[] { "/s:shop/s:item[s:id=\"1\"]/s:name", "/s:shop/s:item[s:id=\"3\"]" },
                compare.Differences.Select(d => d.XPath));
            XmlDocument graph = compare.GenerateDifferenceGraph();
            // The graph is queried with the same manager. Item 2 must be absent because it did not
            // change.
            Assert.Equal("Green tea", graph.SelectSingleNode("/s:shop/s:item[s:id=\"1\"]/s:name", compare.NsMgr).InnerText);
            Assert.NotNull(graph.SelectSingleNode("/s:shop/s:item[s:id=\"3\"]/s:name", compare.NsMgr));
            Assert.Null(graph.SelectSingleNode("/s:shop/s:item[s:id=\"2\"]", compare.NsMgr));
            compare.MergeAll();
            compare.Compare();
            Assert.Empty(compare.Differences);
        }
        #endregion
    }
}
