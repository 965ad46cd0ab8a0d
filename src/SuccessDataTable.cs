/*
 * Groups one record's fields (owner, confidence, profile and item identifiers, paths, URLs, object
 * type and two times) into a struct with no behavior.
 */
namespace OneDriveClassifier
{
    public struct SuccessDataTable
    {
        public string CentralAdminURL;
        public string DataOwner;
        public string Confidence;
        public int ProfileId;
        /// <summary>
        /// Both times are stored as strings, so this struct neither parses nor orders them.
        /// </summary>
        public string LastModifiedTime;
        public string LastClassifyTime;
        public string AbsolutePath;
        public string ListItemName;
        public int ListItemId;
        public string UserAccountURL;
        public string WebURL;
        public string ListName;
        public string ObjectType;
    }
}
