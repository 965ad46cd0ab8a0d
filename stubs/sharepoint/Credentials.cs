// Stand-in for SharePoint's client library (Microsoft.SharePoint.Client), backed by site files on this
// machine: the folder named by SHAREPOINT_STANDIN holds one XML file per site (format: SampleSite.xml).
using System;
using System.Net;
using System.Security;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// An online account. The stand-in signs nobody in: it keeps the name for the Editor of saves.
    /// </summary>
    public class SharePointOnlineCredentials : ICredentials
    {
        private readonly SecureString m_objPassword;

        public SharePointOnlineCredentials(string username, SecureString password)
        {
            if (username == null)
            {
                throw new ArgumentNullException("username");
            }
            UserName = username;
            m_objPassword = password;
        }

        public string UserName { get; private set; }

        public NetworkCredential GetCredential(Uri uri, string authType)
        {
            return new NetworkCredential(UserName, m_objPassword);
        }
    }
}

namespace Microsoft.SharePoint.Client.Utilities
{
    [Flags]
    public enum PrincipalType
    {
        None = 0,
        User = 1,
        DistributionList = 2,
        SecurityGroup = 4,
        SharePointGroup = 8,
        All = 15
    }
}
