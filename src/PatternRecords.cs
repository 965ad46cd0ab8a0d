/*
 * XML shapes of tag strings and cache records, plus the in-memory result of pattern discovery.
 * Short element names map to properties through XmlElement, so the strings built by hand elsewhere
 * must use exactly these names to deserialize.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace XMLManager
{
    /// <summary>
    /// The tag string that Tagging.GetSerializeString writes: &lt;ps&gt;&lt;p&gt;...&lt;/p&gt;&lt;/ps&gt;.
    /// </summary>
    public class PatternSPDDCSet
    {
        /// <summary>
        /// XmlElement makes each pattern a direct &lt;p&gt; child of &lt;ps&gt;, with no wrapping
        /// list element.
        /// </summary>
        [XmlElement("p")]
        public List<PatternSPDDC> PatternsSP { get; set; }
    }

    public class PatternSPDDC
    {
        [XmlElement("n")]
        public string Name { get; set; }
        [XmlElement("rl")]
        public int RiskLevel { get; set; }
        [XmlElement("c")]
        public int Count { get; set; }
        [XmlElement("cn")]
        public string Confidence { get; set; }
        /// <summary>
        /// This is a long to match Pattern.Monetary, so large values survive the round trip.
        /// </summary>
        [XmlElement("mv")]
        public long Monetary { get; set; }
        [XmlElement("t")]
        public string TemplateNames { get; set; }
    }

    /// <summary>
    /// What the discovery engine found of one pattern; TemplateNames is comma-separated.
    /// </summary>
    public class PatternElement
    {
        /// <summary>
        /// These fields carry no XML attributes because the type is only used in memory, keyed by
        /// pattern name, before tagging.
        /// </summary>
        public int RiskLevel { get; set; }
        public string Confidence { get; set; }
        public int count { get; set; }
        public long Monetary { get; set; }
        public string TemplateNames { get; set; }
    }

    /// <summary>
    /// A cache file: &lt;TV&gt; holding one &lt;pfs&gt; record per object.
    /// </summary>
    public class PatternSPTotalValue
    {
        /// <summary>
        /// Each &lt;pfs&gt; child of &lt;TV&gt; becomes one entry, in file order.
        /// </summary>
        [XmlElement("pfs")]
        public List<PatternSPCollection> PatternCollection { get; set; }
    }

    /// <summary>
    /// One success or failed record of the cache, in the element names that
    /// OneDriveSQLInsertion.DumpFailedData writes.
    /// </summary>
    public class PatternSPCollection
    {
        /// <summary>
        /// This is an int, so a &lt;pi&gt; that does not parse as a number fails deserialization of
        /// the whole file.
        /// </summary>
        [XmlElement("pi")]
        public int ProfileId { get; set; }
        [XmlElement("as")]
        public string AgentServer { get; set; }
        [XmlElement("ap")]
        public string AbsolutePath { get; set; }
        [XmlElement("lin")]
        public string ListItemName { get; set; }
        [XmlElement("lii")]
        public int ListItemId { get; set; }
        [XmlElement("scu")]
        public string SiteCollectionURL { get; set; }
        [XmlElement("wu")]
        public string WebURL { get; set; }
        [XmlElement("ln")]
        public string ListName { get; set; }
        [XmlElement("obt")]
        public string ObjectType { get; set; }
        [XmlElement("obn")]
        public string ObjectName { get; set; }
        [XmlElement("em")]
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Failure records set this to "Low"; success records leave it unset.
        /// </summary>
        [XmlElement("cri")]
        public string Criticality { get; set; }
        [XmlElement("srv")]
        public string SharePointServer { get; set; }
        [XmlElement("lct")]
        public string LastClassifyTime { get; set; }
        [XmlElement("do")]
        public string DataOwner { get; set; }
        [XmlElement("lmt")]
        public string LastModificationTime { get; set; }
        /// <summary>
        /// Repeated &lt;ps&gt; elements each become one set, and the success record carries its tag
        /// text here.
        /// </summary>
        [XmlElement("ps")]
        public List<PatternSPDDCSet> PatternsSP { get; set; }
    }
}
