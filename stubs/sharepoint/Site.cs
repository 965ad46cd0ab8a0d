// Stand-in for SharePoint's client library (Microsoft.SharePoint.Client), backed by site files on this
// machine: the folder named by SHAREPOINT_STANDIN holds one XML file per site (format: SampleSite.xml).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// The site: the &lt;Site Url="..."&gt; root element of its site file. Its first Web element is the root web.
    /// </summary>
    public sealed class Site : ClientObject
    {
        private Web m_objRootWeb;

        internal Site(ClientRuntimeContext context)
            : base(context, () => context.Document.Root)
        {
        }

        public string Url
        {
            get { return SiteStore.Attribute(Element, "Url"); }
        }

        public Web RootWeb
        {
            get
            {
                if (m_objRootWeb == null)
                {
                    m_objRootWeb = new Web(Context, FindRootWeb);
                }
                return m_objRootWeb;
            }
        }

        /// <summary>
        /// The web with this URL: server-relative, site-relative or absolute, a trailing slash aside.
        /// </summary>
        public Web OpenWeb(string strUrl)
        {
            Web objWeb = new Web(Context, () => FindWeb(Context, strUrl));
            Context.Enqueue(objWeb.Retrieve);
            return objWeb;
        }

        public Web OpenWebById(Guid gWebId)
        {
            Web objWeb = new Web(Context, () => FindWebById(gWebId));
            Context.Enqueue(objWeb.Retrieve);
            return objWeb;
        }

        private XElement FindRootWeb()
        {
            XElement objWeb = Element.Element("Web");
            if (objWeb == null)
            {
                throw new ServerException("The site " + Context.Url + " has no Web element in its site file.");
            }
            return objWeb;
        }

        internal static XElement FindWeb(ClientRuntimeContext context, string strUrl)
        {
            XElement objSite = context.Document.Root;
            string strWanted = SiteStore.ToServerRelative(strUrl, SiteStore.Attribute(objSite, "Url"));
            foreach (XElement objWeb in objSite.Descendants("Web"))
            {
                if (SiteStore.SameUrl(SiteStore.Attribute(objWeb, "ServerRelativeUrl"), strWanted))
                {
                    return objWeb;
                }
            }
            throw new ServerException("Web '" + strUrl + "' does not exist at site with URL '" + context.Url + "'.");
        }

        private XElement FindWebById(Guid gWebId)
        {
            foreach (XElement objWeb in Element.Descendants("Web"))
            {
                Guid gId;
                if (Guid.TryParse(SiteStore.Attribute(objWeb, "Id"), out gId) && gId == gWebId)
                {
                    return objWeb;
                }
            }
            throw new ServerException("Web with Id '" + gWebId + "' does not exist at site with URL '" + Context.Url + "'.");
        }
    }

    /// <summary>
    /// A web: &lt;Web Id="guid" ServerRelativeUrl="..." Title="..."&gt; holding site columns (Field), lists
    /// (List) and subwebs (Web).
    /// </summary>
    public sealed class Web : ClientObject
    {
        internal Web(ClientRuntimeContext context, Func<XElement> fnFind)
            : base(context, fnFind)
        {
            Webs = new WebCollection(context, this);
            Lists = new ListCollection(context, this);
            Fields = new FieldCollection(context, () => Element);
        }

        public Guid Id
        {
            get
            {
                Guid gId;
                return Guid.TryParse(SiteStore.Attribute(Element, "Id"), out gId) ? gId : Guid.Empty;
            }
        }

        public string ServerRelativeUrl
        {
            get { return SiteStore.Attribute(Element, "ServerRelativeUrl"); }
        }

        public string Title
        {
            get { return SiteStore.Attribute(Element, "Title"); }
        }

        public WebCollection Webs { get; private set; }

        public ListCollection Lists { get; private set; }

        /// <summary>
        /// The site columns of this web.
        /// </summary>
        public FieldCollection Fields { get; private set; }

        /// <summary>
        /// The file (an Item of any list in this web or its subwebs) whose FileRef is this URL. The next
        /// ExecuteQuery fails with "File not found: url" when there is none.
        /// </summary>
        public File GetFileByServerRelativeUrl(string serverRelativeUrl)
        {
            File objFile = new File(Context, () => FindFile(serverRelativeUrl));
            Context.Enqueue(objFile.Retrieve);
            return objFile;
        }

        private XElement FindFile(string strUrl)
        {
            XElement objWeb = Element;
            string strWanted = SiteStore.ToServerRelative(strUrl, SiteStore.Attribute(Context.Document.Root, "Url"));
            foreach (XElement objItem in objWeb.Descendants("Item"))
            {
                if (SiteStore.SameUrl(SiteStore.Attribute(objItem, "FileRef"), strWanted))
                {
                    return objItem;
                }
            }
            throw new ServerException("File not found: " + strUrl);
        }
    }

    /// <summary>
    /// The subwebs directly under a web.
    /// </summary>
    public sealed class WebCollection : ClientObjectCollection<Web>
    {
        internal WebCollection(ClientRuntimeContext context, Web objParent)
            : base(context, () => objParent.Element)
        {
        }

        internal override List<Web> Items()
        {
            List<Web> lstWebs = new List<Web>();
            foreach (XElement objWeb in Element.Elements("Web"))
            {
                string strUrl = SiteStore.Attribute(objWeb, "ServerRelativeUrl");
                lstWebs.Add(new Web(Context, () => Site.FindWeb(Context, strUrl)));
            }
            return lstWebs;
        }
    }
}
