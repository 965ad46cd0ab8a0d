// Stand-in for SharePoint's client library (Microsoft.SharePoint.Client), backed by site files on this
// machine: the folder named by SHAREPOINT_STANDIN holds one XML file per site (format: SampleSite.xml).
using System;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// Finds the site file for a URL, reads and writes it, and compares URLs the way the stand-in does:
    /// case aside, a trailing slash aside, percent-escapes decoded.
    /// </summary>
    internal static class SiteStore
    {
        internal const string FolderVariable = "SHAREPOINT_STANDIN";

        /// <summary>
        /// The *.xml file in the SHAREPOINT_STANDIN folder whose root element is &lt;Site Url="..."&gt;
        /// with this URL. The variable is read on every call, so each context sees the current value.
        /// </summary>
        internal static string FindSiteFile(string strUrl)
        {
            string strFolder = Environment.GetEnvironmentVariable(FolderVariable);
            if (string.IsNullOrEmpty(strFolder))
            {
                throw CannotContact(strUrl, " The environment variable " + FolderVariable + " names no folder of site files.");
            }
            if (!Directory.Exists(strFolder))
            {
                throw CannotContact(strUrl, " The folder of site files " + strFolder + " does not exist.");
            }
            string[] astrFiles = Directory.GetFiles(strFolder, "*.xml");
            Array.Sort(astrFiles, StringComparer.Ordinal);
            foreach (string strFile in astrFiles)
            {
                string strSiteUrl = ReadSiteUrl(strFile);
                if (strSiteUrl != null && SameUrl(strSiteUrl, strUrl))
                {
                    return strFile;
                }
            }
            throw CannotContact(strUrl, string.Empty);
        }

        internal static XDocument Read(string strFile, string strUrl)
        {
            try
            {
                return XDocument.Load(strFile);
            }
            catch (FileNotFoundException)
            {
                throw CannotContact(strUrl, string.Empty);
            }
            catch (XmlException ex)
            {
                throw new ServerException("The site file " + strFile + " could not be read: " + ex.Message);
            }
        }

        internal static void Write(XDocument objDocument, string strFile)
        {
            objDocument.Save(strFile);
        }

        internal static ServerException CannotContact(string strUrl, string strHint)
        {
            return new ServerException("Cannot contact site at the specified URL " + strUrl + "." + strHint);
        }

        /// <summary>
        /// The Url attribute of the root element when it is a Site element, else null (not a site file).
        /// </summary>
        private static string ReadSiteUrl(string strFile)
        {
            try
            {
                using (XmlReader objReader = XmlReader.Create(strFile))
                {
                    objReader.MoveToContent();
                    if (objReader.NodeType == XmlNodeType.Element && objReader.LocalName == "Site")
                    {
                        return objReader.GetAttribute("Url");
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        internal static bool SameUrl(string strFirst, string strSecond)
        {
            return string.Equals(Normalize(strFirst), Normalize(strSecond), StringComparison.OrdinalIgnoreCase);
        }

        private static string Normalize(string strUrl)
        {
            return Uri.UnescapeDataString((strUrl ?? string.Empty).Trim()).TrimEnd('/');
        }

        /// <summary>
        /// Turns an absolute URL ("https://host/personal/a/Docs"), a server-relative one ("/personal/a/Docs")
        /// or a site-relative one ("Docs") into a server-relative one.
        /// </summary>
        internal static string ToServerRelative(string strUrl, string strSiteUrl)
        {
            string strValue = (strUrl ?? string.Empty).Trim();
            if (IsAbsolute(strValue))
            {
                return new Uri(strValue).AbsolutePath;
            }
            if (strValue.StartsWith("/"))
            {
                return strValue;
            }
            string strSitePath = IsAbsolute(strSiteUrl) ? new Uri(strSiteUrl.Trim()).AbsolutePath : string.Empty;
            return strSitePath.TrimEnd('/') + "/" + strValue;
        }

        private static bool IsAbsolute(string strUrl)
        {
            string strValue = (strUrl ?? string.Empty).Trim();
            return strValue.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || strValue.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The last part of a path: "/a/Documents/x.txt" gives "x.txt".
        /// </summary>
        internal static string LeafName(string strPath)
        {
            string strValue = (strPath ?? string.Empty).TrimEnd('/');
            return strValue.Substring(strValue.LastIndexOf('/') + 1);
        }

        /// <summary>
        /// The folder part of a path: "/a/Documents/x.txt" gives "/a/Documents".
        /// </summary>
        internal static string FolderOf(string strPath)
        {
            string strValue = (strPath ?? string.Empty).TrimEnd('/');
            int nSlash = strValue.LastIndexOf('/');
            return nSlash < 0 ? string.Empty : strValue.Substring(0, nSlash);
        }

        internal static string Attribute(XElement objElement, string strName)
        {
            XAttribute objAttribute = objElement.Attribute(strName);
            return objAttribute == null ? null : objAttribute.Value;
        }

        /// <summary>
        /// How a value is stored: DateTime as "s" (2024-01-02T03:04:05), a user as its login, others as text.
        /// </summary>
        internal static string ToText(object objValue)
        {
            if (objValue == null)
            {
                return null;
            }
            if (objValue is DateTime)
            {
                return ((DateTime)objValue).ToString("s", CultureInfo.InvariantCulture);
            }
            FieldUserValue objUser = objValue as FieldUserValue;
            if (objUser != null)
            {
                return objUser.LookupValue;
            }
            IFormattable objFormattable = objValue as IFormattable;
            if (objFormattable != null)
            {
                return objFormattable.ToString(null, CultureInfo.InvariantCulture);
            }
            return objValue.ToString();
        }
    }
}
