/*
 * Pairs a role name with its permission list and deep-copies it.
 */
using System;
using System.Collections.Generic;

namespace OneDriveClassifier
{
    public class SPRoleDefBindings : ICloneable
    {
        public string RoleName;
        public List<SPBasePermissions> Permissions;
        public Object Clone()
        {
            // The member-wise copy would share Permissions, so a new list of cloned entries
            // replaces it, keeping edits to the copy off the original.
            SPRoleDefBindings myNewRoleDef = (SPRoleDefBindings)this.MemberwiseClone();
            myNewRoleDef.Permissions = new List<SPBasePermissions>();
            for (int i = 0; i < this.Permissions.Count; i++)
            {
                myNewRoleDef.Permissions.Add((SPBasePermissions)this.Permissions[i].Clone());
            }
            return myNewRoleDef;
        }

    }
}
