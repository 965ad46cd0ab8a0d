using System;
using Microsoft.SharePoint.Client;

namespace OneDriveClassifier
{
    /// <summary>
    /// When and by whom an item was last modified.
    /// </summary>
    public class ModifyDetails
    {
        public DateTime ByTime { get; set; }
        public FieldUserValue ByName { get; set; }
    }
}
