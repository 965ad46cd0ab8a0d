using System.Collections.Generic;
using System.Net;
using Microsoft.SharePoint.Client;
using Xunit;

namespace OneDriveClassifier.Tests
{
    public class PermissionSnapshotTests
    {
        [Fact]
        public void CloneOfSiteGroupsSharesNoGroupOrUserWithTheSource()
        {
            SPUser objUser = new SPUser { UserName = "Alice", LoginName = "i:0#.f|membership|alice@contoso.com" };
            SPSiteGroups objSource = new SPSiteGroups
            {
                SiteGroups = new List<SPCGroup> { new SPCGroup { GroupName = "Owners", Users = new List<SPUser> { objUser } } }
            };

            // Every change below touches only the copy: a group's name, a user's name and both
            // lists. The source must keep its single group and single user unchanged.
            SPSiteGroups objCopy = (SPSiteGroups)objSource.Clone();
            objCopy.SiteGroups[0].GroupName = "Visitors";
            objCopy.SiteGroups[0].Users[0].UserName = "Bob";
            objCopy.SiteGroups[0].Users.Add(new SPUser { UserName = "Carol" });
            objCopy.SiteGroups.Add(new SPCGroup { GroupName = "Members", Users = new List<SPUser>() });

            Assert.Single(objSource.SiteGroups);
            Assert.Equal("Owners", objSource.SiteGroups[0].GroupName);
            Assert.Single(objSource.SiteGroups[0].Users);
            Assert.Equal("Alice", objSource.SiteGroups[0].Users[0].UserName);
        }

        [Fact]
        public void PasswordEncodingDecodesWhatItEncodes()
        {
            string strEncoded = SysazoEncryption.EncryptString("Passw0rd!");

            // Encoding must change the text, and decoding must restore it exactly.
            Assert.NotEqual("Passw0rd!", strEncoded);
            Assert.Equal("Passw0rd!", SysazoEncryption.DecryptString(strEncoded));
        }

        [Fact]
        public void CredentialsAreWindowsForDomainUsersAndOnlineOtherwise()
        {
            Assert.IsType<NetworkCredential>(CredentialHelper.GetCredentials(new SPCredentials { UserName = "CONTOSO\\alice", Password = "pw" }));
            Assert.IsType<SharePointOnlineCredentials>(CredentialHelper.GetCredentials("alice@contoso.com", "pw"));
        }
    }
}
