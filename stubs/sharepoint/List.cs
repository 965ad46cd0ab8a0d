// Stand-in for SharePoint's client library (Microsoft.SharePoint.Client), backed by site files on this
// machine: the folder named by SHAREPOINT_STANDIN holds one XML file per site (format: SampleSite.xml).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// The lists of a web.
    /// </summary>
    public sealed class ListCollection : ClientObjectCollection<List>
    {
        private readonly Web m_objWeb;

        internal ListCollection(ClientRuntimeContext context, Web objWeb)
            : base(context, () => objWeb.Element)
        {
            m_objWeb = objWeb;
        }

        /// <summary>
        /// The list with this title (case aside); the next ExecuteQuery fails when there is none.
        /// </summary>
        public List GetByTitle(string title)
        {
            List objList = ForTitle(title);
            Context.Enqueue(objList.Retrieve);
            return objList;
        }

        internal override List<List> Items()
        {
            return Element.Elements("List").Select(objList => ForTitle(SiteStore.Attribute(objList, "Title"))).ToList();
        }

        private List ForTitle(string strTitle)
        {
            return new List(Context, () => FindList(strTitle));
        }

        private XElement FindList(string strTitle)
        {
            XElement objWeb = m_objWeb.Element;
            foreach (XElement objList in objWeb.Elements("List"))
            {
                if (string.Equals(SiteStore.Attribute(objList, "Title"), strTitle, StringComparison.OrdinalIgnoreCase))
                {
                    return objList;
                }
            }
            throw new ServerException("List '" + strTitle + "' does not exist at site with URL '"
                + SiteStore.Attribute(objWeb, "ServerRelativeUrl") + "'.");
        }
    }

    /// <summary>
    /// A list: &lt;List Title="..."&gt; holding its columns (Field) and its items (Item).
    /// </summary>
    public sealed class List : ClientObject
    {
        /// <summary>
        /// Columns every list has besides the Field elements of its site file.
        /// </summary>
        internal static readonly string[] BuiltInColumns = { "Title", "FileRef", "FileLeafRef", "Modified", "Editor" };

        internal List(ClientRuntimeContext context, Func<XElement> fnFind)
            : base(context, fnFind)
        {
            Fields = new FieldCollection(context, () => Element);
        }

        public string Title
        {
            get { return SiteStore.Attribute(Element, "Title"); }
        }

        public FieldCollection Fields { get; private set; }

        /// <summary>
        /// The item with this Id; the next ExecuteQuery fails with "Item does not exist..." when there is none.
        /// </summary>
        public ListItem GetItemById(int id)
        {
            ListItem objItem = new ListItem(Context, this, id);
            Context.Enqueue(objItem.Retrieve);
            return objItem;
        }

        /// <summary>
        /// The items the query keeps, read at the next ExecuteQuery (or Load).
        /// </summary>
        public ListItemCollection GetItems(CamlQuery query)
        {
            ListItemCollection objItems = new ListItemCollection(Context, this, query ?? CamlQuery.CreateAllItemsQuery());
            Context.Enqueue(objItems.Retrieve);
            return objItems;
        }

        /// <summary>
        /// Column changes are saved by the FieldCollection calls themselves; this only checks the list exists.
        /// </summary>
        public void Update()
        {
            Context.Enqueue(Retrieve);
        }

        internal bool HasColumn(XElement objList, string strName)
        {
            if (BuiltInColumns.Contains(strName))
            {
                return true;
            }
            return objList.Elements("Field").Any(objField => SiteStore.Attribute(objField, "InternalName") == strName);
        }
    }

    /// <summary>
    /// An item: &lt;Item Id="1" FileRef="..." Modified="..." Editor="..."&gt; with &lt;Value Name="..."&gt;
    /// elements for other columns and the file's text in &lt;Content&gt;.
    /// </summary>
    public sealed class ListItem : ClientObject
    {
        private readonly List m_objList;
        private Dictionary<string, object> m_dictValues;
        private HashSet<string> m_setAssigned = new HashSet<string>();

        internal ListItem(ClientRuntimeContext context, List objList, int nId)
            : base(context, () => FindItem(objList, nId))
        {
            m_objList = objList;
            Id = nId;
            File = new File(context, () => Element);
        }

        public int Id { get; private set; }

        public File File { get; private set; }

        /// <summary>
        /// The item's values as loaded, plus changes not yet saved. Only the indexer makes a change that
        /// the next Update or SystemUpdate saves; assigning to this dictionary changes the local copy alone.
        /// </summary>
        public Dictionary<string, object> FieldValues
        {
            get
            {
                if (m_dictValues == null)
                {
                    Refresh();
                }
                return m_dictValues;
            }
        }

        /// <summary>
        /// A column's value; null when the item has none stored.
        /// </summary>
        public object this[string fieldName]
        {
            get
            {
                object objValue;
                return FieldValues.TryGetValue(fieldName, out objValue) ? objValue : null;
            }
            set
            {
                if (m_dictValues == null)
                {
                    try
                    {
                        Refresh();
                    }
                    catch (ServerException)
                    {
                        // A missing item fails at the save, at ExecuteQuery, as with SharePoint.
                        m_dictValues = new Dictionary<string, object>();
                    }
                }
                m_dictValues[fieldName] = value;
                m_setAssigned.Add(fieldName);
            }
        }

        /// <summary>
        /// Saves the changes at the next ExecuteQuery and sets Modified to now and Editor to the signed-in
        /// user, unless the changes set them.
        /// </summary>
        public void Update()
        {
            QueueSave(true);
        }

        /// <summary>
        /// Saves the changes at the next ExecuteQuery, leaving Modified and Editor as they are.
        /// </summary>
        public void SystemUpdate()
        {
            QueueSave(false);
        }

        internal override void Retrieve()
        {
            Refresh();
        }

        internal void Refresh()
        {
            XElement objItem = Element;
            m_dictValues = ReadValues(objItem, m_objList.Element);
            m_setAssigned.Clear();
        }

        private void QueueSave(bool bUpdate)
        {
            Dictionary<string, object> dictChanges = new Dictionary<string, object>();
            foreach (string strName in m_setAssigned)
            {
                dictChanges[strName] = m_dictValues[strName];
            }
            Context.Enqueue(() => Save(dictChanges, bUpdate));
        }

        private void Save(Dictionary<string, object> dictChanges, bool bUpdate)
        {
            XElement objItem = Element;
            XElement objList = m_objList.Element;
            foreach (string strName in dictChanges.Keys)
            {
                if (!m_objList.HasColumn(objList, strName))
                {
                    throw new ServerException("Column '" + strName + "' does not exist. It may have been deleted by another user.");
                }
            }
            if (bUpdate)
            {
                if (!dictChanges.ContainsKey("Modified"))
                {
                    dictChanges["Modified"] = DateTime.Now;
                }
                if (!dictChanges.ContainsKey("Editor"))
                {
                    dictChanges["Editor"] = Context.SignedInUser;
                }
            }
            foreach (KeyValuePair<string, object> objPair in dictChanges)
            {
                WriteValue(objItem, objPair.Key, SiteStore.ToText(objPair.Value));
            }
            Context.MarkChanged();
            Refresh();
        }

        private static XElement FindItem(List objList, int nId)
        {
            string strId = nId.ToString(CultureInfo.InvariantCulture);
            XElement objItem = objList.Element.Elements("Item").FirstOrDefault(objElement => SiteStore.Attribute(objElement, "Id") == strId);
            if (objItem == null)
            {
                throw new ServerException("Item does not exist. It may have been deleted by another user.");
            }
            return objItem;
        }

        /// <summary>
        /// FileRef, FileLeafRef, Title, Modified (DateTime), Editor (FieldUserValue), the list's columns
        /// (null when not stored) and every stored Value (as text).
        /// </summary>
        internal static Dictionary<string, object> ReadValues(XElement objItem, XElement objList)
        {
            Dictionary<string, object> dictValues = new Dictionary<string, object>();
            foreach (XElement objField in objList.Elements("Field"))
            {
                string strName = SiteStore.Attribute(objField, "InternalName");
                if (!string.IsNullOrEmpty(strName))
                {
                    dictValues[strName] = null;
                }
            }
            foreach (XElement objValue in objItem.Elements("Value"))
            {
                string strName = SiteStore.Attribute(objValue, "Name");
                if (!string.IsNullOrEmpty(strName))
                {
                    dictValues[strName] = objValue.Value;
                }
            }
            string strFileRef = SiteStore.Attribute(objItem, "FileRef") ?? string.Empty;
            string strLeaf = SiteStore.LeafName(strFileRef);
            dictValues["FileRef"] = strFileRef;
            dictValues["FileLeafRef"] = strLeaf;
            object objTitle;
            if (!dictValues.TryGetValue("Title", out objTitle) || objTitle == null)
            {
                dictValues["Title"] = strLeaf.LastIndexOf('.') > 0 ? strLeaf.Substring(0, strLeaf.LastIndexOf('.')) : strLeaf;
            }
            string strModified = SiteStore.Attribute(objItem, "Modified");
            DateTime dtModified;
            if (strModified == null)
            {
                dictValues["Modified"] = null;
            }
            else if (DateTime.TryParse(strModified, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out dtModified))
            {
                dictValues["Modified"] = dtModified;
            }
            else
            {
                dictValues["Modified"] = strModified;
            }
            string strEditor = SiteStore.Attribute(objItem, "Editor");
            dictValues["Editor"] = strEditor == null ? null : FieldUserValue.FromLogin(strEditor);
            return dictValues;
        }

        /// <summary>
        /// Stores one value: FileRef, Modified and Editor as attributes, FileLeafRef by renaming FileRef,
        /// other columns as Value elements (a null value removes the Value element).
        /// </summary>
        private static void WriteValue(XElement objItem, string strName, string strText)
        {
            if (strName == "FileRef" || strName == "Modified" || strName == "Editor")
            {
                objItem.SetAttributeValue(strName, strText);
                return;
            }
            if (strName == "FileLeafRef")
            {
                string strFolder = SiteStore.FolderOf(SiteStore.Attribute(objItem, "FileRef"));
                objItem.SetAttributeValue("FileRef", strFolder + "/" + (strText ?? string.Empty));
                return;
            }
            XElement objValue = objItem.Elements("Value").FirstOrDefault(objElement => SiteStore.Attribute(objElement, "Name") == strName);
            if (strText == null)
            {
                if (objValue != null)
                {
                    objValue.Remove();
                }
                return;
            }
            if (objValue == null)
            {
                objValue = new XElement("Value", new XAttribute("Name", strName));
                XElement objContent = objItem.Element("Content");
                if (objContent != null)
                {
                    objContent.AddBeforeSelf(objValue);
                }
                else
                {
                    objItem.Add(objValue);
                }
            }
            objValue.Value = strText;
        }
    }

    /// <summary>
    /// The items a CamlQuery kept, as of the ExecuteQuery that read them. No paging: all come at once.
    /// </summary>
    public sealed class ListItemCollection : ClientObjectCollection<ListItem>
    {
        private readonly List m_objList;
        private readonly string m_strViewXml;
        private readonly string m_strFolder;
        private List<ListItem> m_lstItems;

        internal ListItemCollection(ClientRuntimeContext context, List objList, CamlQuery objQuery)
            : base(context, () => objList.Element)
        {
            m_objList = objList;
            m_strViewXml = objQuery.ViewXml;
            m_strFolder = objQuery.FolderServerRelativeUrl;
        }

        /// <summary>
        /// Always null: every item comes in the first page.
        /// </summary>
        public ListItemCollectionPosition ListItemCollectionPosition
        {
            get { return null; }
        }

        internal override void Retrieve()
        {
            m_lstItems = Query();
        }

        internal override List<ListItem> Items()
        {
            if (m_lstItems == null)
            {
                m_lstItems = Query();
            }
            return m_lstItems;
        }

        private List<ListItem> Query()
        {
            XElement objList = Element;
            List<KeyValuePair<string, string>> lstConditions = ReadConditions(m_strViewXml);
            string strFolder = string.IsNullOrEmpty(m_strFolder)
                ? null
                : SiteStore.ToServerRelative(m_strFolder, SiteStore.Attribute(Context.Document.Root, "Url"));
            List<ListItem> lstItems = new List<ListItem>();
            foreach (XElement objItem in objList.Elements("Item"))
            {
                int nId;
                if (!int.TryParse(SiteStore.Attribute(objItem, "Id"), NumberStyles.Integer, CultureInfo.InvariantCulture, out nId))
                {
                    continue;
                }
                Dictionary<string, object> dictValues = ListItem.ReadValues(objItem, objList);
                if (strFolder != null && !SiteStore.SameUrl(SiteStore.FolderOf((string)dictValues["FileRef"]), strFolder))
                {
                    continue;
                }
                bool bKeep = true;
                foreach (KeyValuePair<string, string> objCondition in lstConditions)
                {
                    object objValue;
                    dictValues.TryGetValue(objCondition.Key, out objValue);
                    if (!string.Equals(SiteStore.ToText(objValue), objCondition.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        bKeep = false;
                        break;
                    }
                }
                if (bKeep)
                {
                    ListItem objListItem = new ListItem(Context, m_objList, nId);
                    objListItem.Refresh();
                    lstItems.Add(objListItem);
                }
            }
            return lstItems;
        }

        /// <summary>
        /// The (column, value) pairs of every &lt;Eq&gt; in the view's Where; all must hold. Other CAML is ignored.
        /// </summary>
        private static List<KeyValuePair<string, string>> ReadConditions(string strViewXml)
        {
            List<KeyValuePair<string, string>> lstConditions = new List<KeyValuePair<string, string>>();
            if (string.IsNullOrWhiteSpace(strViewXml))
            {
                return lstConditions;
            }
            XElement objView;
            try
            {
                objView = XElement.Parse(strViewXml);
            }
            catch (XmlException ex)
            {
                throw new ServerException("The query's ViewXml could not be read: " + ex.Message);
            }
            foreach (XElement objEq in objView.Descendants("Eq"))
            {
                XElement objFieldRef = objEq.Element("FieldRef");
                XElement objValue = objEq.Element("Value");
                if (objFieldRef != null && objValue != null)
                {
                    lstConditions.Add(new KeyValuePair<string, string>(SiteStore.Attribute(objFieldRef, "Name"), objValue.Value));
                }
            }
            return lstConditions;
        }
    }

    public sealed class ListItemCollectionPosition
    {
        public string PagingInfo { get; set; }
    }

    public sealed class CamlQuery
    {
        public string ViewXml { get; set; }

        /// <summary>
        /// When set, only the items directly in this folder are kept.
        /// </summary>
        public string FolderServerRelativeUrl { get; set; }

        public ListItemCollectionPosition ListItemCollectionPosition { get; set; }

        public static CamlQuery CreateAllItemsQuery()
        {
            CamlQuery objQuery = new CamlQuery();
            objQuery.ViewXml = "<View Scope=\"RecursiveAll\"><Query></Query></View>";
            return objQuery;
        }
    }

    /// <summary>
    /// The file of an item: its name and URL come from FileRef, its content from &lt;Content&gt;.
    /// </summary>
    public sealed class File : ClientObject
    {
        internal File(ClientRuntimeContext context, Func<XElement> fnFind)
            : base(context, fnFind)
        {
        }

        public string Name
        {
            get { return SiteStore.LeafName(SiteStore.Attribute(Element, "FileRef")); }
        }

        public string ServerRelativeUrl
        {
            get { return SiteStore.Attribute(Element, "FileRef"); }
        }

        /// <summary>
        /// The UTF-8 bytes of the item's Content, filled in at the next ExecuteQuery.
        /// </summary>
        public ClientResult<Stream> OpenBinaryStream()
        {
            ClientResult<Stream> objResult = new ClientResult<Stream>();
            Context.Enqueue(() =>
            {
                XElement objContent = Element.Element("Content");
                string strText = objContent == null ? string.Empty : objContent.Value;
                objResult.Value = new MemoryStream(Encoding.UTF8.GetBytes(strText), false);
            });
            return objResult;
        }
    }
}
