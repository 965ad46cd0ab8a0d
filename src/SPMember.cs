/*
 * Pairs an optional group with an optional user; cloning builds a fresh member and deep-copies
 * each part that is set, leaving null parts null.
 */
using System;

namespace OneDriveClassifier
{
    public class SPMember : ICloneable
    {
        public SPCGroup Group { get; set; }
        public SPUser User { get; set; }

        public object Clone()
        {
            SPMember MyNewSpMember = new SPMember();
            if (this.Group != null)
            {
                MyNewSpMember.Group = (SPCGroup)Group.Clone();
            }
            if (this.User != null)
            {
                MyNewSpMember.User = (SPUser)this.User.Clone();
            }
            return MyNewSpMember;
        }
    }
}
