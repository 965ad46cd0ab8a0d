// Stand-in for SharePoint's client library (Microsoft.SharePoint.Client), backed by site files on this
// machine: the folder named by SHAREPOINT_STANDIN holds one XML file per site (format: SampleSite.xml).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// What ExecuteQuery throws when an object asked for does not exist or a save is refused.
    /// </summary>
    public class ServerException : Exception
    {
        public ServerException(string message)
            : base(message)
        {
        }
    }

    public enum ClientAuthenticationMode
    {
        Default = 0,
        FormsAuthentication = 1,
        Anonymous = 2
    }

    /// <summary>
    /// Holds the request a query would send. The stand-in builds it for the site URL and never sends it.
    /// </summary>
    public class WebRequestExecutor
    {
        internal WebRequestExecutor(HttpWebRequest objRequest)
        {
            WebRequest = objRequest;
        }

        public HttpWebRequest WebRequest { get; private set; }
    }

    public class WebRequestEventArgs : EventArgs
    {
        internal WebRequestEventArgs(WebRequestExecutor objExecutor)
        {
            WebRequestExecutor = objExecutor;
        }

        public WebRequestExecutor WebRequestExecutor { get; private set; }
    }

    /// <summary>
    /// A value that the next ExecuteQuery fills in.
    /// </summary>
    public class ClientResult<T>
    {
        public T Value { get; internal set; }
    }

    /// <summary>
    /// An object of the site. It finds its element in the context's current copy of the site file each
    /// time it is used, so it always shows what the file held at the last ExecuteQuery.
    /// </summary>
    public abstract class ClientObject
    {
        private readonly Func<XElement> m_fnFind;

        internal ClientObject(ClientRuntimeContext context, Func<XElement> fnFind)
        {
            Context = context;
            m_fnFind = fnFind;
        }

        public ClientRuntimeContext Context { get; private set; }

        /// <summary>
        /// The object's element; throws ServerException when the object does not exist.
        /// </summary>
        internal XElement Element
        {
            get { return m_fnFind(); }
        }

        /// <summary>
        /// What ExecuteQuery does for a Load of this object: by default only checks that it exists.
        /// </summary>
        internal virtual void Retrieve()
        {
            XElement objElement = Element;
        }
    }

    /// <summary>
    /// A collection of site objects, built from the context's current copy of the site file.
    /// </summary>
    public abstract class ClientObjectCollection<T> : ClientObject, IEnumerable<T> where T : ClientObject
    {
        internal ClientObjectCollection(ClientRuntimeContext context, Func<XElement> fnFind)
            : base(context, fnFind)
        {
        }

        public int Count
        {
            get { return Items().Count; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Items().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal abstract List<T> Items();
    }

    /// <summary>
    /// Collects the requests (loads, method calls, saves) and carries them out against the site file at
    /// ExecuteQuery, in the order they were made.
    /// </summary>
    public class ClientRuntimeContext : IDisposable
    {
        private readonly List<Action> m_lstPending = new List<Action>();
        private string m_strSiteFile;
        private XDocument m_objDocument;
        private bool m_bChanged;

        public ClientRuntimeContext(string webFullUrl)
        {
            if (webFullUrl == null)
            {
                throw new ArgumentNullException("webFullUrl");
            }
            Url = webFullUrl;
            RequestTimeout = 180000;
        }

        public string Url { get; private set; }

        public ICredentials Credentials { get; set; }

        public int RequestTimeout { get; set; }

        public event EventHandler<WebRequestEventArgs> ExecutingWebRequest;

        /// <summary>
        /// Asks for the object at the next ExecuteQuery. The property list is accepted and ignored: every
        /// property is always available.
        /// </summary>
        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            if (clientObject == null)
            {
                throw new ArgumentNullException("clientObject");
            }
            Enqueue(clientObject.Retrieve);
        }

        /// <summary>
        /// Returns the query as it is; enumerating it after ExecuteQuery reads the site file then.
        /// </summary>
        public IEnumerable<T> LoadQuery<T>(IEnumerable<T> clientObjects) where T : ClientObject
        {
            if (clientObjects == null)
            {
                throw new ArgumentNullException("clientObjects");
            }
            return clientObjects;
        }

        /// <summary>
        /// Raises ExecutingWebRequest, reads the site file again, carries out every request made since the
        /// last call and writes the file back when something was saved. Stops with a ServerException at the
        /// first request that fails; saves made before it are kept.
        /// </summary>
        public void ExecuteQuery()
        {
            List<Action> lstActions = new List<Action>(m_lstPending);
            m_lstPending.Clear();
            RaiseExecutingWebRequest();
            ReadDocument();
            try
            {
                foreach (Action objAction in lstActions)
                {
                    objAction();
                }
            }
            finally
            {
                if (m_bChanged)
                {
                    m_bChanged = false;
                    SiteStore.Write(m_objDocument, m_strSiteFile);
                }
            }
        }

        public void Dispose()
        {
            m_lstPending.Clear();
            m_objDocument = null;
        }

        /// <summary>
        /// The copy of the site file read at the last ExecuteQuery (or now, when none ran yet).
        /// </summary>
        internal XDocument Document
        {
            get
            {
                if (m_objDocument == null)
                {
                    ReadDocument();
                }
                return m_objDocument;
            }
        }

        internal void Enqueue(Action objAction)
        {
            m_lstPending.Add(objAction);
        }

        internal void MarkChanged()
        {
            m_bChanged = true;
        }

        /// <summary>
        /// The login that Update records as Editor: the user name of the credentials as given.
        /// </summary>
        internal string SignedInUser
        {
            get
            {
                SharePointOnlineCredentials objOnline = Credentials as SharePointOnlineCredentials;
                if (objOnline != null)
                {
                    return objOnline.UserName;
                }
                NetworkCredential objNetwork = Credentials as NetworkCredential;
                if (objNetwork != null && !string.IsNullOrEmpty(objNetwork.UserName))
                {
                    return objNetwork.UserName;
                }
                return "SHAREPOINT\\system";
            }
        }

        private void ReadDocument()
        {
            if (m_strSiteFile == null)
            {
                m_strSiteFile = SiteStore.FindSiteFile(Url);
            }
            m_objDocument = SiteStore.Read(m_strSiteFile, Url);
        }

        private void RaiseExecutingWebRequest()
        {
            HttpWebRequest objRequest;
            try
            {
                objRequest = (HttpWebRequest)WebRequest.Create(Url);
            }
            catch (Exception)
            {
                throw SiteStore.CannotContact(Url, string.Empty);
            }
            objRequest.Credentials = Credentials;
            EventHandler<WebRequestEventArgs> objHandler = ExecutingWebRequest;
            if (objHandler != null)
            {
                objHandler(this, new WebRequestEventArgs(new WebRequestExecutor(objRequest)));
            }
        }
    }

    /// <summary>
    /// A context for the site whose site file has this URL. Its Web is the site's root web.
    /// </summary>
    public class ClientContext : ClientRuntimeContext
    {
        public ClientContext(string webFullUrl)
            : base(webFullUrl)
        {
            Site = new Site(this);
            Web = Site.RootWeb;
            AuthenticationMode = ClientAuthenticationMode.Default;
        }

        public Site Site { get; private set; }

        public Web Web { get; private set; }

        public ClientAuthenticationMode AuthenticationMode { get; set; }
    }
}
