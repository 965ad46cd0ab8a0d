/*
 * Plain public fields tying a role name to one member's identity, permissions text and object id.
 */
using System;

namespace OneDriveClassifier
{
    public class SPMemberRoles
    {
        public string RoleName;
        public string Member;
        public string MemberType;
        public int MemberId;
        public string MemberLoginId;
        public string Permissions;
        public Guid ObjectId;
    }
}
