/*
 * Wraps a site's user list; Clone swaps the member-wise-shared list for a new one holding a clone
 * of every user, so the two lists are independent.
 */
using System;
using System.Collections.Generic;

namespace OneDriveClassifier
{
    public class SPSiteUsers : ICloneable
    {

        public List<SPUser> SiteUsers { get; set; }

        public Object Clone()
        {
            SPSiteUsers myNewSiteUsers = (SPSiteUsers)this.MemberwiseClone();
            myNewSiteUsers.SiteUsers = new List<SPUser>();
            for (int i = 0; i < this.SiteUsers.Count; i++)
            {
                myNewSiteUsers.SiteUsers.Add((SPUser)this.SiteUsers[i].Clone());
            }
            return myNewSiteUsers;
        }

    }
}
