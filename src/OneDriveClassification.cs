/*
 * Classifies one list item. It loads the item and its file through the client context, joins the
 * file text with chosen string fields, and runs the profile's discovery engine over the result.
 * Found patterns become tag strings and a compliance summary, handed back through ref lists. Any
 * failure becomes an escaped XML failure record appended to errorStatus.
 * SuccessReportTempfuntionForDB appends the matching success record, and the loader later
 * deserializes both kinds of record as PatternSPCollection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using Microsoft.SharePoint.Client;
using XMLManager;

namespace OneDriveClassifier
{
    /// <summary>
    /// Classifies one OneDrive item with the discovery engine and builds its tags and its cache
    /// records.
    /// </summary>
    public class OneDriveClassification : IDisposable
    {
        /// <summary>
        /// The URL's scheme, host and port, so that path.Replace(GetExactSite(path), "") is the
        /// server-relative path.
        /// </summary>
        public string GetExactSite(string strURL)
        {
            return new Uri(strURL).GetLeftPart(UriPartial.Authority);
        }

        /// <summary>
        /// Reads the item's file as UTF-8 text with the string values of predefinedFields and finds
        /// the profile's patterns in it. Found patterns give one tag string (returned), the same
        /// with template names (tagsForDB) and the compliance tag (complianceTags). Nothing found
        /// gives an empty list; an unreadable item appends a failed record to errorStatus and gives
        /// an empty list.
        /// </summary>
        public List<string> ClassifyListItemMain(List<string> predefinedFields, bool bIsSharepoint, Profile objProfile, ref DDEngine.DataDiscovery objDD,
            ClientContext context, List objSPList, ListItem objSPListItem, Web objWeb, string siteURL, bool isSharedByInfo,
            ref string classificationStatus, ref string errorStatus, ref Microsoft.SharePoint.Client.File objSPDDCFile, ref string targetObjectName,
            ref string filePath, ref string siteCollURL, ref string metaModifiedTime, ref ModifyDetails modifyInfo, ref bool bIsModifiedTimeVerified,
            ref List<string> complianceTags, ref List<string> tagsForDB)
        {
            List<string> listTags = new List<string>();
            try
            {
                // The item and its file are queued together, so one ExecuteQuery fetches both
                // before any field is read.
                context.Load(objSPListItem);
                context.Load(objSPListItem.File);
                context.ExecuteQuery();
                objSPDDCFile = objSPListItem.File;
                filePath = objSPListItem["FileRef"].ToString();
                // siteCollURL receives the server-relative FileRef, not a site URL.
                siteCollURL = filePath;

                // The cast throws if Modified is missing or not a DateTime. The catch then records
                // a failure.
                DateTime objModified = (DateTime)objSPListItem["Modified"];
                metaModifiedTime = objModified.ToString("yyyy-MM-dd HH:mm:ss");
                modifyInfo.ByTime = objModified;
                modifyInfo.ByName = objSPListItem["Editor"] as FieldUserValue;
                // This is set only once the modification time and editor have both been read. A
                // failure before this point leaves the caller's flag unchanged.
                bIsModifiedTimeVerified = true;

                // The stream's Value stays unset until the following ExecuteQuery.
                ClientResult<Stream> objStream = objSPDDCFile.OpenBinaryStream();
                context.ExecuteQuery();
                StringBuilder strText = new StringBuilder();
                // The content is decoded as text, so patterns in binary formats match only where
                // the raw bytes happen to decode to matching text.
                using (StreamReader reader = new StreamReader(objStream.Value, Encoding.UTF8))
                {
                    strText.Append(reader.ReadToEnd());
                }
                foreach (string strField in predefinedFields)
                {
                    object objValue;
                    // Missing fields and non-string values such as lookups or numbers are skipped.
                    // Each kept value is added on a new line.
                    if (objSPListItem.FieldValues.TryGetValue(strField, out objValue) && objValue is string)
                    {
                        strText.Append(Environment.NewLine).Append((string)objValue);
                    }
                }

                Dictionary<string, PatternElement> dictFound = objDD.DiscoverPatterns(strText.ToString());
                // With no pattern found, the tag list and the ref lists are left untouched.
                if (dictFound.Count > 0)
                {
                    using (Tagging objTagging = new Tagging())
                    {
                        listTags.Add(objTagging.GetSerializeString(dictFound, false));
                        tagsForDB.Add(objTagging.GetSerializeString(dictFound, true));
                    }
                    complianceTags.Add(GetComplianceTag(objProfile, dictFound));
                }
            }
            catch (Exception ex)
            {
                // Fields that failed before being set keep the values the caller passed in. For
                // example, an early failure builds <ap> from the incoming filePath.
                errorStatus += "<pfs>"
                    + "<pi>" + objProfile.ProfileID + "</pi>"
                    + "<ct>RCOD</ct>"
                    + "<as>" + SecurityElement.Escape(Environment.MachineName) + "</as>"
                    + "<ap>" + SecurityElement.Escape(GetExactSite(siteURL) + filePath) + "</ap>"
                    + "<lin>" + SecurityElement.Escape(targetObjectName) + "</lin>"
                    + "<lii>" + objSPListItem.Id + "</lii>"
                    + "<scu>" + SecurityElement.Escape(siteURL) + "</scu>"
                    + "<wu>" + SecurityElement.Escape(objWeb.ServerRelativeUrl) + "</wu>"
                    + "<ln>" + SecurityElement.Escape(objSPList.Title) + "</ln>"
                    + "<obt>File</obt>"
                    + "<obn>" + SecurityElement.Escape(targetObjectName) + "</obn>"
                    + "<em>" + SecurityElement.Escape("Could not classify: " + ex.Message) + "</em>"
                    + "<et>" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "</et>"
                    + "<cri>Low</cri>"
                    + "<srv>" + SecurityElement.Escape(objProfile.Dataset.Sharefolders[0].Server) + "</srv>"
                    + "</pfs>";
                // This guarantees the caller gets an empty list whenever a failure record was
                // appended, even if a tag was added before the failure.
                listTags.Clear();
            }
            return listTags;
        }

        /// <summary>
        /// The compliance tag in the form DeClassifyOD rebuilds: the profile's templates holding a
        /// found pattern, then the risk, monetary value and count totals, each weighted by count.
        /// </summary>
        private string GetComplianceTag(Profile objProfile, Dictionary<string, PatternElement> dictFound)
        {
            string strRegulationTag = string.Empty;
            foreach (Template objTemplate in objProfile.Templates.TemplateList)
            {
                // A template qualifies when any pattern in any of its tags was found.
                bool bHoldsFound = objTemplate.Tags.TagList.Any(tag => tag.Patterns.PatternList.Any(pattern => dictFound.ContainsKey(pattern.Name)));
                string strRegulationName = "<t>" + objTemplate.Name + "</t>";
                // The Contains check stops two templates with the same name from being listed
                // twice.
                if (bHoldsFound && !strRegulationTag.Contains(strRegulationName))
                {
                    strRegulationTag += strRegulationName;
                }
            }
            // Risk is summed as risk times count, in long to avoid int overflow. For example,
            // pattern A with risk 3 found twice and B with risk 5 found once give 3*2+5*1 = 11,
            // and <count> is 3.
            long totalRisk = dictFound.Values.Sum(pattern => (long)pattern.RiskLevel * pattern.count);
            long totalMonetary = dictFound.Values.Sum(pattern => pattern.Monetary * pattern.count);
            long totalCount = dictFound.Values.Sum(pattern => (long)pattern.count);
            return "<crm><cps>" + strRegulationTag + "</cps><rlt>" + totalRisk + "</rlt><mvt>" + totalMonetary + "</mvt><count>" + totalCount + "</count></crm>";
        }

        /// <summary>
        /// Appends one success record for the database loader, in PatternSPCollection's element
        /// names, with the item's pattern set (template names included) as its &lt;ps&gt;.
        /// </summary>
        public void SuccessReportTempfuntionForDB(SuccessDataTable objDataTable, string tagTextForDB, ref string classificationStatus)
        {
            // Unlike the failure record, this one has no <ct>, <em> or <cri>. Instead it adds
            // <lct>, <do> and <lmt>, and inserts tagTextForDB unescaped because it is already
            // markup.
            classificationStatus += "<pfs>"
                + "<pi>" + objDataTable.ProfileId + "</pi>"
                + "<as>" + SecurityElement.Escape(Environment.MachineName) + "</as>"
                + "<ap>" + SecurityElement.Escape(objDataTable.AbsolutePath) + "</ap>"
                + "<lin>" + SecurityElement.Escape(objDataTable.ListItemName) + "</lin>"
                + "<lii>" + objDataTable.ListItemId + "</lii>"
                + "<scu>" + SecurityElement.Escape(objDataTable.UserAccountURL) + "</scu>"
                + "<wu>" + SecurityElement.Escape(objDataTable.WebURL) + "</wu>"
                + "<ln>" + SecurityElement.Escape(objDataTable.ListName) + "</ln>"
                + "<obt>" + SecurityElement.Escape(objDataTable.ObjectType) + "</obt>"
                + "<obn>" + SecurityElement.Escape(objDataTable.ListItemName) + "</obn>"
                + "<srv>" + SecurityElement.Escape(objDataTable.CentralAdminURL) + "</srv>"
                + "<lct>" + SecurityElement.Escape(objDataTable.LastClassifyTime) + "</lct>"
                + "<do>" + SecurityElement.Escape(objDataTable.DataOwner) + "</do>"
                + "<lmt>" + SecurityElement.Escape(objDataTable.LastModifiedTime) + "</lmt>"
                + tagTextForDB
                + "</pfs>";
        }

        /// <summary>
        /// Nothing is held, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
