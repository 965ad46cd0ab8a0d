namespace OneDriveClassifier
{
    /// <summary>
    /// One requested object of a reclassify or declassify request. ContentType names the
    /// classification type to remove when declassifying.
    /// </summary>
    public class ODDeclassification
    {
        public string ProfileId { get; set; }
        public string CentralAdminURL { get; set; }
        public string SiteCollectionURL { get; set; }
        public string WebURL { get; set; }
        public string ListName { get; set; }
        public int ListItemId { get; set; }
        public string ListItemName { get; set; }
        public string AbsolutePath { get; set; }
        public string ObjectName { get; set; }
        public string ObjectType { get; set; }
        public string ContentType { get; set; }
    }
}
