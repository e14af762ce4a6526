using System;
using System.Collections.Generic;
using System.Xml;

namespace DotDiff {
    /// <summary>
    /// Comparison type between two xml blobs of data. 
    /// This class will cover both of the different types of XmlComparison: Groupings and Using Ids
    /// </summary>
    public class XmlCompare {
        #region Private Variables
        /// <summary>
        /// Differences found by the last compare, in the order new-document nodes were visited.
        /// </summary>
        private List<DiffInstance> differences;
        private bool hasIdNode;
        private string idNode;
        private XmlDocument newDoc;
        private XmlNamespaceManager nsMgr;
        private XmlDocument oldDoc;
        /// <summary>
        /// Merged instances waiting for UpdateDifferences, kept apart so the list is not changed
        /// while it is being enumerated.
        /// </summary>
        private List<DiffInstance> toRemove;
        private XmlFunctions xmlFunctions;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="DotDiff.XmlCompare"/> class.
        /// </summary>
        public XmlCompare() {
            this.hasIdNode = false;
            this.idNode = "";
            this.oldDoc = new XmlDocument();
            this.oldDoc.XmlResolver = null;
            this.newDoc = new XmlDocument();
            this.newDoc.XmlResolver = null;
            this.differences = new List<DiffInstance>();
            this.toRemove = new List<DiffInstance>();
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets the difference of protperties between two xml documents. Will require a compare to be run, otherwise this will be a empty list.
        /// </summary>
        /// <value>The differences</value>
        public List<DiffInstance> Differences {
            get {
                return differences; }
        }
        /// <summary>
        /// Gets or sets the id node, also passing it on to the xml functions
        /// </summary>
        /// <value>The identifier node.</value>
        public string IdNode {
            get {
                return this.idNode; }
            set {
                // hasIdNode and idNode are kept in step, and null is stored as an empty string.
                this.hasIdNode = !string.IsNullOrEmpty(value);
                this.idNode = (string.IsNullOrEmpty(value)) ? "" : value;
                // Pushes the value to an existing helper; a helper created later gets idNode in
                // Compare.
                if (this.xmlFunctions != null) {
                    this.xmlFunctions.IdNode = this.idNode;
                }
            }
        }
        /// <summary>
        /// Gets the new document.
        /// </summary>
        /// <value>The new document.</value>
        public XmlDocument NewDoc {
            get {
                return newDoc; }
        }
        /// <summary>
        /// Gets or sets the namespace manager.
        /// </summary>
        /// <value>The namespace manager.</value>
        public XmlNamespaceManager NsMgr {
            get {
                return nsMgr; }
            set {
                nsMgr = value;
            }
        }

        /// <summary>
        /// Gets the old document.
        /// </summary>
        /// <value>The old document.</value>
        public XmlDocument OldDoc {
            get {
                return oldDoc; }
        }
        /// <summary>
        /// Gets or sets the xml functions.
        /// </summary>
        /// <value>The xml functions.</value>
        public XmlFunctions XmlFunctions {
            get {
                return xmlFunctions; }
            set {
                this.xmlFunctions = value;
            }
        }
        #endregion
        /// <summary>
        /// Starts the comparison. A namespace manager is created from the old doc if none is referenced.
        /// </summary>
        public void Compare() {
            if (this.newDoc == null) {
                throw new NullReferenceException("The New Doc has to be referenced, please load it in"); }
            if (this.oldDoc == null) {
                throw new NullReferenceException("The Old Doc has to be referenced, please load it in"); }
            differences.Clear();
            toRemove.Clear();
            this.CreateFunctions();
            // Only the new document is walked, so nodes that exist only in the old document are
            // not reported.
            Compare(newDoc.DocumentElement);
        }
        /// <summary>
        /// Allows for the document difference processing to start from a node, to ensure only the required nodes are processed
        /// </summary>
        /// <param name="nodeToComapreFrom">Node to comapre from.</param>
        public void CompareFromNode(XmlNode nodeToComapreFrom) {
            // Sets up the helper and manager as Compare does. toRemove is left as it is.
            this.CreateFunctions();
            differences.Clear();
            Compare(nodeToComapreFrom);
        }
        /// <summary>
        /// Generates a graph of difference instances between two xml documents (old doc, and new doc)
        /// </summary>
        /// <returns>This only covers the x-path of what is not in the source document (old doc)</returns>
        public XmlDocument GenerateDifferenceGraph() {
            if (this.differences.Count == 0) {
                // An empty list triggers a fresh compare, also when the last compare found
                // nothing.
                this.Compare(); }
            // Shares the name table so prefixes in the recorded paths resolve.
            XmlDocument newXmlGraphView = new XmlDocument(this.nsMgr.NameTable);
            foreach (DiffInstance current in differences) {
                // Builds the ancestors first, so the parent path selected below exists.
                this.XmlFunctions.CopyNode(current.NewXml, newXmlGraphView);
                // When the difference is the identifier node itself, CopyNode already copied it
                // into its ancestor. The slash keeps names that only end alike, such as paid.
                if (this.hasIdNode == false || current.XPath.EndsWith("/" + this.IdNode) == false) {
                    string parentXPath = this.XmlFunctions.GetParentXPath(current.XPath);
                    XmlNode parentNode = newXmlGraphView.SelectSingleNode(parentXPath, nsMgr);
                    this.XmlFunctions.CopyEntireNode(current.NewXml, parentNode);
                }
            }
            return newXmlGraphView;
        }
        /// <summary>
        /// Loads the new xml doc.
        /// </summary>
        /// <param name="xml">Xml.</param>
        public void LoadNewDocXml(string xml) {
            this.newDoc.LoadXml(xml);
        }
        /// <summary>
        /// Loads the old xml doc.
        /// </summary>
        /// <param name="xml">Xml.</param>
        public void LoadOldDocXml(string xml) {
            this.oldDoc.LoadXml(xml);
        }
        /// <summary>
        /// Merges all differences from one document to another
        /// </summary>
        public void MergeAll() {
            // Enumerates the list directly, so instances are not removed one by one; the list is
            // cleared after the loop.
            foreach (DiffInstance current in differences) {
                this.MergeNode(current);
            }
            differences.Clear();
        }
        /// <summary>
        /// Merges a single difference instance from one document to another
        /// </summary>
        /// <param name="diffInstance">Difference instance.</param>
        public void MergeNode(DiffInstance diffInstance) {
            // No old node means the node is missing: it is appended under its parent path in the
            // old document. Otherwise its attributes are replaced and its text overwritten.
            if (diffInstance.OldXml == null) {
                string parentXPath = this.XmlFunctions.GetParentXPath(diffInstance.XPath);
                XmlNode toAppendTo = oldDoc.SelectSingleNode(parentXPath, nsMgr);
                this.XmlFunctions.CopyEntireNode(diffInstance.NewXml, toAppendTo); 
            } else {
                diffInstance.OldXml.Attributes.RemoveAll();
                this.XmlFunctions.CopyAttributes(diffInstance.NewXml, diffInstance.OldXml);
                // Setting InnerText replaces all existing children with a single text node.
                diffInstance.OldXml.InnerText = diffInstance.NewXml.InnerText;
            }
            // Only queued here so callers can enumerate Differences while merging;
            // UpdateDifferences removes it.
            this.toRemove.Add(diffInstance);
        }
        /// <summary>
        /// Updates the list of differences - removing the differences that were made into real modifications/additions
        /// </summary>
        public void UpdateDifferences() {
            // Call after merging single instances, not while Differences is being enumerated.
            foreach (DiffInstance current in this.toRemove) {
                this.differences.Remove(current);
            }
            this.toRemove.Clear();
        }
        /// <summary>
        /// Creates the namespace manager and the xml functions when they are not referenced yet.
        /// </summary>
        private void CreateFunctions() {
            if (nsMgr == null) {
                // Built on the old document's name table, so prefixes the caller needs must be
                // registered before comparing.
                nsMgr = new XmlNamespaceManager(oldDoc.NameTable); }
            if (xmlFunctions == null) {
                // Created only once; later compares reuse it even if NsMgr is replaced.
                xmlFunctions = new XmlFunctions(idNode, nsMgr); 
            }
        }
        /// <summary>
        /// Compare the two loaded xml documents. Traverses the doc tree recursively.
        /// </summary>
        /// <param name="node">The node we are currently processing</param>
        private void Compare(XmlNode node) {
            if (node.GetType() != typeof(XmlElement)) {
                return; }
            XmlNode nodeFrom = null;
            // Value nodes are compared by text; other nodes only need the same path to exist in
            // the old document.
            bool isEqual = (xmlFunctions.IsValue(node)) ? this.FindValue(node, ref nodeFrom) : this.FindTable(node); 
            // On a mismatch the subtree is recorded once and its children are not visited.
            if (isEqual == false) {
                DiffInstance addition = new DiffInstance();
                addition.NewXml = node;
                addition.OldXml = nodeFrom;
                // A node found in the old document with other text is different, else missing.
                addition.Difference = (nodeFrom == null) ? DiffType.Missing : DiffType.Different;
                addition.XPath = this.xmlFunctions.GetXPath(node, nsMgr, IdNode);
                this.differences.Add(addition);
            } else {
                foreach (XmlNode child in node.ChildNodes) {
                    Compare(child);
                }
            }
        }
        /// <summary>
        /// Finds a grouping ID Node based grouping, will find all versions of group
        /// </summary>
        /// <returns><c>true</c>, if table was found, <c>false</c> otherwise.</returns>
        /// <param name="tableToFind">Table to find.</param>
        private bool FindTable(XmlNode tableToFind) {
            if (this.xmlFunctions.IsObject(tableToFind) == false && this.xmlFunctions.IsGroup(tableToFind) == false) {
                return false; }
            string xpathTableOrGroup = this.xmlFunctions.GetXPath(tableToFind, nsMgr, this.IdNode);
            // Checks existence only. The path includes attributes and the identifier value, so a
            // changed identifier counts as missing.
            XmlNode returnGroup = this.oldDoc.SelectSingleNode(xpathTableOrGroup, nsMgr);
            return (returnGroup != null);
        }
        /// <summary>
        /// Finds a specific value that we WANT to exist in the old doc to ensure that there is equality
        /// </summary>
        /// <returns><c>true</c>, if value was found, <c>false</c> otherwise.</returns>
        /// <param name="valueToFind">Value to find.</param>
        /// <param name="foundValue">Found value.</param>
        private bool FindValue(XmlNode valueToFind, ref XmlNode foundValue) {
            if (this.xmlFunctions.IsValue(valueToFind) == false) {
                return false; }
            string xpathValue = this.xmlFunctions.GetXPath(valueToFind, nsMgr, this.IdNode);
            // foundValue is set even when the text differs, so a merge can overwrite that node in
            // place.
            foundValue = this.oldDoc.SelectSingleNode(xpathValue, nsMgr);
            if (foundValue == null) {
                return false; }
            if (foundValue.InnerText != valueToFind.InnerText) {
                return false; }
            return true;
        }
    }
}
