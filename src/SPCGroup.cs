/*
 * Describes a group with its owner, members text, principal type and user list, and supports deep
 * copying.
 */
using System;
using System.Collections.Generic;

namespace OneDriveClassifier
{
    /// <summary>
    ///Custom Group Class
    ///</summary>

    public class SPCGroup : ICloneable
    {
        public string GroupName { get; set; }
        public List<SPUser> Users;
        public string OwnerName { get; set; }
        public int id { get; set; }
        public string Members { get; set; }
        public Microsoft.SharePoint.Client.Utilities.PrincipalType Type { get; set; }
        public Object Clone()
        {
            // The member-wise copy would share the Users list, so a new list of cloned users
            // replaces it, keeping the copy independent of the original.
            SPCGroup myNewGroup = (SPCGroup)this.MemberwiseClone();
            myNewGroup.Users = new List<SPUser>();
            for (int i = 0; i < this.Users.Count; i++)
            {
                myNewGroup.Users.Add((SPUser)this.Users[i].Clone());
            }
            return myNewGroup;
        }

    }
}
