/*
 * Identifies one securable object by its ids and URLs, with its site, last modification time and
 * SPSecurableObjectTypes kind, as plain settable properties.
 */
using System;

namespace OneDriveClassifier
{
    public class SPObjectInfo
    {
        public string ObjectName { get; set; }
        public Guid ObjectId { get; set; }
        public int ObjectIdInt { get; set; }
        public Guid SiteId { get; set; }
        public string ClientContextUrl { get; set; }
        public string ObjectUrl { get; set; }
        public DateTime LastModified { get; set; }
        public SPSecurableObjectTypes ObjectType { get; set; }
    }
}
