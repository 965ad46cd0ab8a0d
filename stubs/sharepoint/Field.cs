// Stand-in for SharePoint's client library (Microsoft.SharePoint.Client), backed by site files on this
// machine: the folder named by SHAREPOINT_STANDIN holds one XML file per site (format: SampleSite.xml).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    [Flags]
    public enum AddFieldOptions
    {
        DefaultValue = 0,
        AddToDefaultContentType = 1,
        AddToNoContentType = 2,
        AddToAllContentTypes = 4,
        AddFieldInternalNameHint = 8,
        AddFieldToDefaultView = 16,
        AddFieldCheckDisplayName = 32
    }

    /// <summary>
    /// A column: &lt;Field InternalName="..." StaticName="..." Title="..."/&gt; under a Web (site column) or
    /// a List. StaticName and Title default to InternalName.
    /// </summary>
    public class Field : ClientObject
    {
        internal Field(ClientRuntimeContext context, Func<XElement> fnFind)
            : base(context, fnFind)
        {
        }

        public string InternalName
        {
            get { return SiteStore.Attribute(Element, "InternalName"); }
        }

        public string StaticName
        {
            get { return SiteStore.Attribute(Element, "StaticName") ?? InternalName; }
        }

        public string Title
        {
            get { return SiteStore.Attribute(Element, "Title") ?? InternalName; }
        }
    }

    /// <summary>
    /// The columns of a web (its site columns) or of a list. Additions are saved at the next ExecuteQuery.
    /// </summary>
    public sealed class FieldCollection : ClientObjectCollection<Field>
    {
        internal FieldCollection(ClientRuntimeContext context, Func<XElement> fnOwner)
            : base(context, fnOwner)
        {
        }

        /// <summary>
        /// The column whose internal name, else title, is this; the next ExecuteQuery fails when there is none.
        /// </summary>
        public Field GetByInternalNameOrTitle(string strName)
        {
            Field objField = new Field(Context, () => FindField(strName, true));
            Context.Enqueue(objField.Retrieve);
            return objField;
        }

        /// <summary>
        /// Adds a column from its schema, e.g. &lt;Field Name='LSTag1' StaticName='LSTag1' DisplayName='LSTag1' .../&gt;:
        /// Name is the internal name (else StaticName, else DisplayName). The options are accepted and ignored.
        /// </summary>
        public Field AddFieldAsXml(string schemaXml, bool addToDefaultView, AddFieldOptions options)
        {
            XElement objSchema = XElement.Parse(schemaXml);
            string strName = SiteStore.Attribute(objSchema, "Name")
                ?? SiteStore.Attribute(objSchema, "StaticName")
                ?? SiteStore.Attribute(objSchema, "DisplayName");
            if (string.IsNullOrEmpty(strName))
            {
                throw new ArgumentException("The field schema names no column: " + schemaXml, "schemaXml");
            }
            XElement objNew = new XElement("Field",
                new XAttribute("InternalName", strName),
                new XAttribute("StaticName", SiteStore.Attribute(objSchema, "StaticName") ?? strName),
                new XAttribute("Title", SiteStore.Attribute(objSchema, "DisplayName") ?? strName));
            Context.Enqueue(() => AddElement(objNew));
            return new Field(Context, () => FindField(strName, false));
        }

        /// <summary>
        /// Adds an existing column (e.g. a web's site column) to this collection (e.g. a list's columns).
        /// </summary>
        public Field Add(Field field)
        {
            if (field == null)
            {
                throw new ArgumentNullException("field");
            }
            Context.Enqueue(() => AddElement(new XElement(field.Element)));
            return new Field(Context, () => FindField(field.InternalName, false));
        }

        internal override List<Field> Items()
        {
            List<Field> lstFields = new List<Field>();
            foreach (XElement objField in Element.Elements("Field"))
            {
                string strName = SiteStore.Attribute(objField, "InternalName");
                lstFields.Add(new Field(Context, () => FindField(strName, false)));
            }
            return lstFields;
        }

        private void AddElement(XElement objNew)
        {
            XElement objOwner = Element;
            string strName = SiteStore.Attribute(objNew, "InternalName");
            if (objOwner.Elements("Field").Any(objField => SiteStore.Attribute(objField, "InternalName") == strName))
            {
                throw new ServerException("A duplicate field name \"" + strName + "\" was found.");
            }
            XElement objLast = objOwner.Elements("Field").LastOrDefault();
            if (objLast != null)
            {
                objLast.AddAfterSelf(objNew);
            }
            else
            {
                objOwner.AddFirst(objNew);
            }
            Context.MarkChanged();
        }

        private XElement FindField(string strName, bool bByTitleToo)
        {
            XElement objOwner = Element;
            XElement objField = objOwner.Elements("Field").FirstOrDefault(objElement => SiteStore.Attribute(objElement, "InternalName") == strName);
            if (objField == null && bByTitleToo)
            {
                objField = objOwner.Elements("Field").FirstOrDefault(
                    objElement => string.Equals(SiteStore.Attribute(objElement, "Title"), strName, StringComparison.OrdinalIgnoreCase));
            }
            if (objField == null)
            {
                throw new ServerException("Column '" + strName + "' does not exist. It may have been deleted by another user.");
            }
            return objField;
        }
    }

    /// <summary>
    /// A person column's value. The stand-in stores only the login (LookupValue); Email is the part of
    /// the login after its last '|' when that holds an '@'.
    /// </summary>
    public class FieldUserValue
    {
        public int LookupId { get; set; }

        public string LookupValue { get; set; }

        public string Email { get; set; }

        internal static FieldUserValue FromLogin(string strLogin)
        {
            FieldUserValue objUser = new FieldUserValue();
            objUser.LookupValue = strLogin;
            string strLast = strLogin.Substring(strLogin.LastIndexOf('|') + 1);
            objUser.Email = strLast.Contains("@") ? strLast : string.Empty;
            return objUser;
        }
    }
}
