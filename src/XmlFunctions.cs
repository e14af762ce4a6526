using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace DotDiff {
    /// <summary>
    /// Useful functions for working on XmlNodes that are part of the DotDiff toolkit
    /// </summary>
    public class XmlFunctions {
        #region Private Variables
        /// <summary>
        /// Name of the child element whose text identifies a record; empty means records are
        /// matched by name and attributes only.
        /// </summary>
        private string idNode;
        private XmlNamespaceManager nsMgr;
        #endregion
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="DotDiff.XmlFunctions"/> class with no namespace
        /// </summary>
        /// <param name="nsMgr">Nms mgr.</param>
        public XmlFunctions(XmlNamespaceManager nsMgr) {
            this.idNode = "";
            this.nsMgr = nsMgr;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="DotDiff.XmlFunctions"/> class.
        /// </summary>
        /// <param name="idNode">ID node, this is used to identify a node (will mainly be id node as this is the built in identifier that a web service could use)</param>
        /// <param name="nsMgr">Namespace manager from the base node</param>
        public XmlFunctions(string idNode, XmlNamespaceManager nsMgr) {
            this.idNode = idNode;
            this.nsMgr = nsMgr;
        }
        #endregion
        #region Properties
        /// <summary>
        /// Gets or sets the identifier node.
        /// </summary>
        /// <value>The identifier node.</value>
        public string IdNode {
            get {
                return this.idNode; }
            set {
                this.idNode = value;
            }
        }
        /// <summary>
        /// Gets or sets the namespace manager.
        /// </summary>
        /// <value>The namespace manager.</value>
        public XmlNamespaceManager NsMgr {
            get {
                return this.nsMgr; }
            set {
                this.nsMgr = value;
            }
        }
        #endregion
        #region Public Functions
        /// <summary>
        /// Do two xml nodes have the same attributes
        /// </summary>
        /// <param name="left">Left.</param>
        /// <param name="right">Right.</param>
        public bool CompareAttributes(XmlNode left, XmlNode right) {
            // The counts must match first. Then every attribute on the right must exist on the
            // left with the same value, so together the two sets are equal. Attributes are matched
            // by qualified Name.
            if (left.Attributes.Count != right.Attributes.Count) {
                return false; }
            foreach (XmlAttribute right_attr in right.Attributes) {
                if (left.Attributes[right_attr.Name] == null) {
                    return false; }
                if (left.Attributes[right_attr.Name].Value != right_attr.Value) {
                    return false; }
            }
            return true;
        }
        /// <summary>
        /// Copys the attributes from one node to another. Be careful as this will overwrite existing attributes
        /// </summary>
        /// <param name="toCopy">Node that has the attributes you want to copy</param>
        /// <param name="CopyTo">Node you want to copy attributes to</param>
        public void CopyAttributes(XmlNode toCopy, XmlNode CopyTo) {
            XmlDocument doc = CopyTo.OwnerDocument;
            foreach (XmlAttribute attr in toCopy.Attributes) {
                // The attribute is created through the target's owner document because a node can
                // only be attached to the document that created it. Append replaces any existing
                // attribute with the same name.
                XmlAttribute newAttrib = doc.CreateAttribute(attr.Name, attr.NamespaceURI);
                newAttrib.Value = attr.Value;
                CopyTo.Attributes.Append(newAttrib); }
        }
        /// <summary>
        /// Copies the entire node. Where toCopy is appended to CopyTo.
        /// </summary>
        /// <param name="toCopy">Node you want to copy (and all of its children)</param>
        /// <param name="CopyTo">Node that will become the new parent to toCopy</param>
        public void CopyEntireNode(XmlNode toCopy, XmlNode CopyTo) {
            XmlDocument doc = CopyTo.OwnerDocument;
            // The element is rebuilt in the target document rather than imported. Only elements,
            // attributes and the text of value nodes carry over.
            XmlNode newNode = doc.CreateElement(toCopy.LocalName, toCopy.NamespaceURI);
            if (IsValue(toCopy))
                newNode.InnerText = toCopy.InnerText;
            CopyTo.AppendChild(newNode);
            CopyAttributes(toCopy, newNode);
            foreach(XmlNode child in toCopy.ChildNodes) {
                // Only element children are copied here. The text of a value node was already
                // taken through InnerText, and comments are dropped.
                if (child.GetType() != typeof(XmlElement)) {
                    continue; }
                this.CopyEntireNode(child, newNode);
            }
        }
        /// <summary>
        /// Copies a node and will go up all of its parents until a root node is created and a document is returned
        /// </summary>
        /// <param name="toCopy">To copy.</param>
        /// <param name="docTo">Document to.</param>
        public void CopyNode(XmlNode toCopy, XmlDocument docTo) {
            XmlNode copyToNode = docTo.DocumentElement;

            // Builds a path such as /root/item[id="3"]/name. Walking its prefixes creates each
            // ancestor that is missing from docTo.
            string currentXPath = GetXPath(toCopy, this.nsMgr, this.idNode);
            string[] currentSplit = SplitXPath(currentXPath);
            XmlNode currentCopy = docTo.DocumentElement;
            XmlDocument doc = toCopy.OwnerDocument;
            // The source lookup starts again from the root so that each prefix of the path can be
            // selected from the source document.
            toCopy = doc.DocumentElement;

            int index = 1;
            string tempXpath = "";
            // Skips the empty piece before the leading slash and stops before the last segment, so
            // only ancestors are built. Example: "/a/b/c" splits into 4 pieces; the loop runs for
            // i=1 and 2 and selects "/a", then "/a/b".
            for(int i = 1; i < currentSplit.Length - 1; i++) {
                // Moves index past this segment to the slash after it; Substring keeps the path up
                // to that slash but not including it.
                index += currentSplit[i].Length;
                tempXpath = currentXPath.Substring(0, index);
                index++;
                // Null means this ancestor is not in docTo yet, so it is built here. Ancestors
                // that already exist are reused.
                if (copyToNode == null) {
                    toCopy = doc.SelectSingleNode(tempXpath, this.nsMgr);
                    copyToNode = docTo.CreateElement(toCopy.LocalName, toCopy.NamespaceURI);
                    // The identifier child is copied so the new ancestor matches the identifier
                    // predicate in later lookups.
                    if (string.IsNullOrEmpty(idNode) == false) {
                        XmlNode childIdNode = GetChildElement(toCopy, idNode);
                        if (childIdNode != null) {
                            CopyEntireNode(childIdNode, copyToNode);
                        }
                    }
                    // Null only while docTo has no root, so the first element created becomes the
                    // document element.
                    if (currentCopy == null) {
                        docTo.AppendChild(copyToNode);
                    } else {
                        currentCopy.AppendChild(copyToNode);
                    }
                    CopyAttributes(toCopy, copyToNode);
                }
                currentCopy = copyToNode;
                // Descends by the next segment text, predicate included. An ancestor with a
                // different identifier does not match and is created as a sibling.
                copyToNode = GetChildElement(copyToNode, currentSplit[i + 1]);
            }
        }
        /// <summary>
        /// Copies the node with identifier node taking the id noded child that is the first parent object 
        /// and makes it the only child.
        /// </summary>
        /// <param name="toCopy">To copy.</param>
        /// <param name="CopyTo">Copy to.</param>
        public void CopyNodeWithId(XmlNode toCopy, XmlNode CopyTo) {
            XmlDocument doc = CopyTo.OwnerDocument;
            XmlNode newNode = doc.CreateElement(toCopy.LocalName, toCopy.NamespaceURI);
            // Looks up the child named by IdNode, as CopyNode does; none when IdNode is empty.
            XmlNode idNode = string.IsNullOrEmpty(this.idNode) ? null : GetChildElement(toCopy, this.idNode);
            if (idNode != null) {
                CopyEntireNode(idNode, newNode);
            }
            CopyTo.AppendChild(newNode);
            CopyAttributes(toCopy, newNode);
        }
        /// <summary>
        /// Deletes the node.
        /// </summary>
        /// <param name="toDelete">To delete.</param>
        public void DeleteNode(XmlNode toDelete) {
            if (toDelete == null)
                return;
            // Removing all of the document's children empties the whole document, because the
            // root's parent is the document itself.
            if (toDelete.OwnerDocument.DocumentElement == toDelete) {
                toDelete.OwnerDocument.RemoveAll();
            } else {
                toDelete.ParentNode.RemoveChild(toDelete);
            }
        }
        /// <summary>
        /// Deletes the node IF it is available in the document.
        /// </summary>
        /// <param name="doc">Document that the node exists in.</param>
        /// <param name="xpath">XPath of the node to remove.</param>
        public void DeleteNode(XmlDocument doc, string xpath) {
            XmlNode toDelete = doc.SelectSingleNode(xpath, this.nsMgr);
            if (toDelete != null) {
                toDelete.ParentNode.RemoveChild(toDelete);
            }
        }
        /// <summary>
        /// Gets the child element of a node.
        /// </summary>
        /// <returns>The child element.</returns>
        /// <param name="current">Current node.</param>
        /// <param name="childName">Child element name.</param>
        public XmlNode GetChildElement(XmlNode current, string childName) {
            // The relative path matches direct children only; childName may carry a prefix or a
            // predicate.
            string xpath = string.Format("./{0}", childName);
            return current.SelectSingleNode(xpath, this.nsMgr);
        }
        /// <summary>
        /// Gets the line number of a single node of an xml. If a node of the same xpath is found we can find the line number
        /// </summary>
        /// <returns>The line number.</returns>
        /// <param name="findNodeLineNo">Find node line no.</param>
        /// <param name="xml">Xml.</param>
        public int GetLineNumber(XmlNode findNodeLineNo, string xml) {
            bool foundLine = false;
            // Counts the elements read so far in document order. It serves as the index for
            // GetNodeFromCount and is replaced by the line number on a match.
            int lineNumberCount = 0;
            using (StringReader stream = new StringReader(xml)) {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.LineNumberOffset = 0;
                settings.LinePositionOffset = 0;
                XmlReader reader = XmlReader.Create(stream, settings);
                IXmlLineInfo lineInfo = (IXmlLineInfo)reader;
                while (reader.Read()) {
                    if (reader.NodeType == XmlNodeType.Element) {
                        // A cheap local-name check comes first, because the XPath comparison below
                        // reparses the whole document for each candidate.
                        if (reader.LocalName == findNodeLineNo.LocalName) {
                            XmlDocument doc = new XmlDocument();
                            // A null resolver stops external DTDs and entities from being fetched
                            // while parsing.
                            doc.XmlResolver = null;
                            doc.InnerXml = xml;
                            int currentCount = 0;
                            // Finds the element at the same zero-based document-order position as
                            // the reader.
                            XmlNode currentNode = GetNodeFromCount(lineNumberCount, ref currentCount, doc.DocumentElement);
                            if (currentNode != null) {
                                if (GetXPath(currentNode, this.nsMgr, this.idNode) == this.GetXPath(findNodeLineNo, this.nsMgr, this.idNode)) {
                                    foundLine = true;
                                    lineNumberCount = lineInfo.LineNumber;
                                    break;
                                }
                            }
                        }
                        lineNumberCount++;
                    }
                }
            }
            if (foundLine == true) {
                return lineNumberCount; }
            // Returns -1 when no element with a matching XPath exists.
            return -1;
        }
        /// <summary>
        /// Gets the parent X path.
        /// </summary>
        /// <returns>The parent X path.</returns>
        /// <param name="currentXPath">Current X path.</param>
        public string GetParentXPath(string currentXPath) {
            // Drops the last segment, for example "/a/b/c" gives "/a/b". A slash inside a quoted
            // value is not a segment break.
            string[] steps = SplitXPath(currentXPath);
            int cutting = currentXPath.Length - steps[steps.Length - 1].Length - 1;
            return currentXPath.Substring(0, cutting);
        }
        /// <summary>
        /// Gets the x path.
        /// </summary>
        /// <returns>The x path.</returns>
        /// <param name="current">Current node we are using to produce a XPath.</param>
        public string GetXPath(XmlNode current) {
            // Passes no identifier, but GetXPathAttributes still reads the instance idNode field.
            return GetXPath(current, this.nsMgr, null);
        }
        /// <summary>
        /// Gets the x path of the node on the line number
        /// </summary>
        /// <returns>The x path.</returns>
        /// <param name="lineNumber">Line number.</param>
        /// <param name="xml">Xml.</param>
        public string GetXPath(int lineNumber, string xml) {
            bool foundLine = false;
            int lineNumberCount = 0;
            using (StringReader stream = new StringReader(xml)) {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.LineNumberOffset = 0;
                settings.LinePositionOffset = 0;
                XmlReader reader = XmlReader.Create(stream, settings);
                IXmlLineInfo lineInfo = (IXmlLineInfo)reader;
                while (reader.Read()) {
                    // Stops at the first node on or after the requested line. lineNumberCount then
                    // holds the number of elements before it, which is the zero-based index of the
                    // next element.
                    if (lineInfo.LineNumber >= lineNumber) {
                        foundLine = true;
                        break;
                    }
                    if (reader.NodeType == XmlNodeType.Element) {
                        lineNumberCount ++;
                    }
                }
            }
            if (foundLine == true) {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.InnerXml = xml;
                int currentCount = 0;
                XmlNode currentNode =GetNodeFromCount(lineNumberCount, ref currentCount, doc.DocumentElement);
                if (currentNode != null) {
                    return GetXPath(currentNode);
                }
            }
            // Returns an empty string when the line is past the end or no element is found.
            return "";
        }
        /// <summary>
        /// Gets the x path.
        /// </summary>
        /// <returns>The x path.</returns>
        /// <param name="current">Current node we are using to produce a XPath.</param>
        /// <param name="ns">Ns.</param>
        public string GetXPath(XmlNode current, XmlNamespaceManager ns, string IdNode) {
            string result = "";
            // Walks up to the document node, prepending each step, so the result is an absolute
            // path.
            for (XmlNode n = current; n.Name != "#document"; n = n.ParentNode) {
                string currentName = GetNodeWithPrefix(n);
                result = "/" + currentName + this.GetXPathAttributes(n) + result;
            }
            return result;
        }
        /// <summary>
        /// True for a node with exactly one child that is not text, such as a wrapper holding one
        /// element.
        /// </summary>
        public bool IsGroup(XmlNode current) {
            if (current.ChildNodes.Count == 1) {
                if (IsValue(current) == false && IsObject(current) == false) {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// More than one child node of any kind counts, including whitespace or comment nodes.
        /// </summary>
        public bool IsObject(XmlNode current) {
            if (current.HasChildNodes) {
                if (current.ChildNodes.Count > 1) {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Is this node a value node (the type would be XmlText and has no child nodes
        /// </summary>
        /// <param name="current">Current node, xml node type value is XmlText</param>
        public bool IsValue(XmlNode current) {
            // ChildNodes[0] is null for an empty element, so empty elements count as values.
            XmlNode childFirst = current.ChildNodes[0];
            if (childFirst == null) {
                return true; }
            if (childFirst.GetType() == typeof(XmlText) || childFirst.GetType() == typeof(XmlCDataSection)) {
                return true; }
            return false;
        }
        #endregion
        #region Private Functions
        /// <summary>
        /// Depth-first search for the first descendant whose name attribute equals name.
        /// </summary>
        private XmlNode GetChildNodeByName(XmlNode current, string name) {
            if (current == null) {
                return null; }
            foreach (XmlNode child in current.ChildNodes) {
                if (child.Attributes["name"] != null) {
                    if (child.Attributes["name"].Value == name) {
                        return child; }
                }
                XmlNode tempChild = GetChildNodeByName(child, name);
                if (tempChild != null) {
                    return tempChild; }
            }
            return null;
        }
        /// <summary>
        /// Pre-order count over elements only. count is zero-based, so 0 returns node itself.
        /// current is shared across the recursion through ref.
        /// </summary>
        private XmlNode GetNodeFromCount(int count, ref int current, XmlNode node) {
            if (node.GetType() != typeof(XmlElement))
                return null;
            current++;
            if (current == count + 1) return node;
            foreach(XmlNode child in node.ChildNodes) {
                XmlNode tempNode = GetNodeFromCount(count, ref current, child);
                if (tempNode != null) {
                    return tempNode; }
            }
            return null;
        }
        /// <summary>
        /// Gets the name of the node with prefix attached.
        /// </summary>
        /// <returns>The node with prefix.</returns>
        /// <param name="current">Current.</param>
        private string GetNodeWithPrefix(XmlNode current) {
            // The prefix comes from nsMgr, so the generated paths select correctly only when
            // evaluated with the same manager. A namespace it does not hold is named by its uri.
            string prefix = nsMgr.LookupPrefix(current.NamespaceURI);
            if (prefix == null)
                return string.Format("*[local-name()=\"{0}\" and namespace-uri()={1}]", current.LocalName, QuoteXPathValue(current.NamespaceURI));
            if (prefix != string.Empty)
                prefix += ":";
            return prefix + current.LocalName;
        }
        /// <summary>
        /// Gets the x path attributes of a node. It will produce the xpath attributes with an id node AND outputting all 
        /// other attributes
        /// </summary>
        /// <returns>The x path attributes.</returns>
        /// <param name="current">Node to be processed</param>
        private string GetXPathAttributes(XmlNode current) {
            // The root gets no predicate because its name alone is unique.
            if (current == current.OwnerDocument.DocumentElement)
                return "";
            StringBuilder xpath = new StringBuilder("[");
            foreach (XmlAttribute a in current.Attributes) {
                // Namespace declarations and xsi attributes are left out, since they do not
                // identify a record.
                if (a.Prefix == "xmlns" || a.LocalName == "xmlns" || a.Prefix == "xsi") {
                    continue;
                }
                if (xpath.Length > 1)
                    xpath.Append(" and ");
                // Prefixed attributes, such as xml:lang, are named through the manager.
                xpath.AppendFormat("@{0}={1}", GetNodeWithPrefix(a), QuoteXPathValue(a.Value));
            }
            // The identifier child is added only for objects, so a value node's path matches by
            // name and attributes alone.
            if (IsObject(current)) {
                if (string.IsNullOrEmpty(idNode) == false) {
                    XmlNode childElement = GetChildElement(current, idNode);
                    if (childElement != null) {
                        if (xpath.Length > 1)
                            xpath.Append(" and ");
                        xpath.AppendFormat("{0}={1}", GetNodeWithPrefix(childElement), QuoteXPathValue(childElement.InnerText));
                    }
                }
            }
            xpath.Append("]");
            // A length of 2 means only "[]" was written, that is, no predicate.
            if (xpath.Length > 2)
                return xpath.ToString();
            else
                return "";
        }
        /// <summary>
        /// Quotes a value for a predicate: in double quotes, in single quotes when it holds a double
        /// quote, and joined with concat when it holds both.
        /// </summary>
        private string QuoteXPathValue(string value) {
            if (value.Contains("\"") == false) {
                return "\"" + value + "\""; }
            if (value.Contains("'") == false) {
                return "'" + value + "'"; }
            return "concat(\"" + value.Replace("\"", "\", '\"', \"") + "\")";
        }
        /// <summary>
        /// Splits an XPath at the slashes that are outside quoted values, so "/a/b[@c=\"d/e\"]" gives
        /// "", "a" and "b[@c=\"d/e\"]".
        /// </summary>
        private string[] SplitXPath(string xpath) {
            return Regex.Split(xpath, "/(?=(?:[^\"']|\"[^\"]*\"|'[^']*')*$)");
        }
        #endregion
        #region Static Functions
        /// <summary>
        /// Saves the current the XmlDocuemnt into a file.
        /// </summary>
        /// <param name="doc">Document to be saved</param>
        /// <param name="fileName">Full file path name where the file will be saved</param>
        public static void SaveToFile(XmlDocument doc, string fileName) {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            // Output is written with UTF-8 encoding.
            settings.Encoding = Encoding.UTF8;
            using (XmlWriter writer = XmlWriter.Create(fileName, settings)) {
                doc.WriteTo(writer);
            }
        }
        /// <summary>
        /// Writes to string.
        /// </summary>
        /// <returns>The to string.</returns>
        /// <param name="doc">Document.</param>
        public static string WriteToString(XmlDocument doc) {
            try {
                // Initial capacity is a guess; the builder grows if the indented output is longer.
                StringBuilder builder = new StringBuilder(doc.InnerXml.Length + 50);
                using (TextWriter writer = new StringWriter(builder)) {
                    XmlTextWriter XTRWriter = new XmlTextWriter(writer);
                    XTRWriter.Formatting = Formatting.Indented;
                    doc.WriteTo(XTRWriter);
                    XTRWriter.Flush();
                    return builder.ToString();
                }
            } catch (Exception ex) {
                // Any failure is wrapped, with the cause kept as the inner exception.
                throw new Exception("cannot write the XML to string", ex);
            }
        }
        #endregion
    }
}
