using System.Collections.Generic;
using System.Xml.Serialization;

namespace XMLManager
{
    /// <summary>
    /// A classification profile as XMLParser.ParseXML reads it: the sites to scan (Dataset), the
    /// file types (FileMask), the patterns by template (Templates) and the central database.
    /// DBConnectionString holds the markup &lt;s&gt;server&lt;/s&gt;&lt;d&gt;database&lt;/d&gt;&lt;u&gt;user&lt;/u&gt;&lt;p&gt;password&lt;/p&gt;&lt;w&gt;flag&lt;/w&gt;,
    /// where the password is encoded as SysazoEncryption.EncryptString encodes and a flag of 0
    /// selects the SQL login.
    /// </summary>
    public class Profile
    {
        public int ProfileID { get; set; }
        public string Name { get; set; }
        public string ProfileChecksum { get; set; }
        public string DBConnectionString { get; set; }
        public Dataset Dataset { get; set; }
        public FileMask FileMask { get; set; }
        public Templates Templates { get; set; }
    }

    public class Dataset
    {
        public string Component { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public List<Sharefolder> Sharefolders { get; set; }
    }

    public class Sharefolder
    {
        public string FolderPath { get; set; }
        public int SiteCollectionSelected { get; set; }
        public string Server { get; set; }
    }

    public class FileMask
    {
        public string Mode { get; set; }
        public int OCREnabled { get; set; }
        public Masks Masks { get; set; }
    }

    public class Masks
    {
        [XmlArrayItem("FileType")]
        public List<string> FileTypes { get; set; }
    }

    public class Templates
    {
        [XmlElement("Template")]
        public List<Template> TemplateList { get; set; }
    }

    public class Template
    {
        public string Name { get; set; }
        public Tags Tags { get; set; }
    }

    public class Tags
    {
        [XmlElement("Tag")]
        public List<Tag> TagList { get; set; }
    }

    public class Tag
    {
        public Patterns Patterns { get; set; }
    }

    public class Patterns
    {
        [XmlElement("Pattern")]
        public List<Pattern> PatternList { get; set; }
    }

    /// <summary>
    /// One pattern of a template: the regular expression that finds it, and the risk level,
    /// monetary value and confidence that each find carries.
    /// </summary>
    public class Pattern
    {
        public string Name { get; set; }
        public string Regex { get; set; }
        public int RiskLevel { get; set; }
        public long Monetary { get; set; }
        public string Confidence { get; set; }
    }
}
