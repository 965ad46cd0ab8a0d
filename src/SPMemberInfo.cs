/*
 * A flat record of descriptive string fields about one member plus an integer id, with no
 * behaviour of its own.
 */
namespace OneDriveClassifier
{
    public class SPMemberInfo
    {
        public int id { get; set; }
        public string strMemberType { get; set; }
        public string strName { get; set; }
        public string strEmail { get; set; }
        public string strLoginId { get; set; }
        public string strMembers { get; set; }
        public string strMemberof { get; set; }
        public string strOwner { get; set; }
    }
}
