/*
 * Wraps a site's group list; cloning replaces the shared list with one of group clones, and each
 * group clone also rebuilds its own user list.
 */
using System;
using System.Collections.Generic;

namespace OneDriveClassifier
{
    public class SPSiteGroups : ICloneable
    {
        public List<SPCGroup> SiteGroups { get; set; }
        public Object Clone()
        {
            SPSiteGroups myNewSiteGroups = (SPSiteGroups)this.MemberwiseClone();
            myNewSiteGroups.SiteGroups = new List<SPCGroup>();
            for (int i = 0; i < this.SiteGroups.Count; i++)
            {
                myNewSiteGroups.SiteGroups.Add((SPCGroup)this.SiteGroups[i].Clone());
            }
            return myNewSiteGroups;
        }
    }
}
