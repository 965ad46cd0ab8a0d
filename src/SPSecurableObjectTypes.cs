/*
 * Names the levels of securable site objects, from site collection down to list item.
 */
namespace OneDriveClassifier
{
    public enum SPSecurableObjectTypes
    {
        SiteCollection,
        Web,
        List,
        Folder,
        ListItem
    }
}
