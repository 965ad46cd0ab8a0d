/*
 * Builds credentials for a SharePoint client from a user name and plain-text password. Names
 * containing a backslash get Windows network credentials, and all others get SharePoint Online
 * credentials.
 */
using System;
using System.Net;
using System.Security;
using Microsoft.SharePoint.Client;

namespace OneDriveClassifier
{
    public static class CredentialHelper
    {
        public static ICredentials GetCredentials(string UserName, string Password)
        {
            var passWord = new SecureString();
            foreach (char c in Password.ToCharArray()) passWord.AppendChar(c);
            // A backslash marks a DOMAIN\name login; any other form, such as an email login, goes
            // to the online credential type.
            if (UserName.Contains("\\"))
            {
                return new NetworkCredential(UserName, passWord);
            }
            else
            {
                return new SharePointOnlineCredentials(UserName, passWord);
            }

        }
        public static ICredentials GetCredentials(SPCredentials CurrentUserCredentials)
        {
            return GetCredentials(CurrentUserCredentials.UserName, CurrentUserCredentials.Password);
        }

    }
}
