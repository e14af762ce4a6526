using System.Xml;

namespace DotDiff {
    /// <summary>
    /// Missing is the default value (0) of a new instance.
    /// </summary>
    public enum DiffType {
        Missing,
        Different
    }
    /// <summary>
    /// One reported difference: the new node, the matching old node or null when absent, and the
    /// path built from the new node.
    /// </summary>
    public class DiffInstance {
        #region Private Variables
        private DiffType difference;
        private XmlNode newXml;
        private XmlNode oldXml;
        /// <summary>
        /// The path carries namespace prefixes and predicates, and is evaluated against the old
        /// document with the same namespace manager.
        /// </summary>
        private string xPath;
        #endregion
        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="DotDiff.DiffInstance"/> class.
        /// </summary>
        public DiffInstance() {
        }
        #endregion
        #region Properties
        /// <summary>
        /// Gets or sets the difference.
        /// </summary>
        /// <value>The difference.</value>
        public DiffType Difference {
            get {
                return this.difference; }
            set {
                this.difference = value;
            }
        }
        /// <summary>
        /// Gets or sets the new xml.
        /// </summary>
        /// <value>The new xml.</value>
        public XmlNode NewXml {
            get {
                return this.newXml; }
            set {
                this.newXml = value;
            }
        }
        /// <summary>
        /// Gets or sets the old xml.
        /// </summary>
        /// <value>The old xml.</value>
        public XmlNode OldXml {
            get {
                return this.oldXml; }
            set {
                this.oldXml = value;
            }
        }
        /// <summary>
        /// Gets or sets the x path.
        /// </summary>
        /// <value>The x path.</value>
        public string XPath {
            get {
                return this.xPath; }
            set {
                this.xPath = value;
            }
        }
        #endregion
    }
}
