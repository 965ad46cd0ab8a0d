/*
 * Holds one permission name and copies it with a shallow member-wise clone.
 */
using System;

namespace OneDriveClassifier
{
    public class SPBasePermissions : ICloneable
    {
        public string PermissionName { get; set; }
        public Object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
