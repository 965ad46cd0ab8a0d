/*
 * Stores classification results on SharePoint list items in four hidden note columns named LSTag1
 * to LSTag4, using the SharePoint client object model. Before tagging,
 * CheckAndCreateIfSysazoColumnNotExistinWeb creates the columns as site columns in a web, and
 * CheckAndAddIfSysazoColumnsNotExistInList adds those root-web columns to a list. TagObject then
 * calls SetTaxonomyField, which writes the tag, profile checksum, modification ticks and
 * compliance tag in one update. Tag strings use an angle-bracket "<ps><p>…</p></ps>" form;
 * GetSPTag turns it into a '*' and ';' form before storage, and GetTagsFromSP and GeDDTag read
 * stored values back. GetTagString merges several pattern sets into one, keeping the first pattern
 * of each name. Most failures come back as a false or "Failed…" result, or as a line in a log file
 * beside the executing assembly, rather than as exceptions.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Data;
using Microsoft.SharePoint.Client;
using System.Collections;
using XMLManager;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using System.Linq;
using System.Collections.Generic;

namespace OneDriveClassifier
{
    /// <summary>
    /// Owns only a Component, which it releases through the Dispose pattern at the end of the
    /// class; every SharePoint object it works on is passed in by the caller.
    /// </summary>
    public class Tagging : IDisposable
    {
        #region Variables & Properties
        /// <summary>
        /// Set by Dispose(bool) so that its cleanup runs at most once, however often Dispose is
        /// called.
        /// </summary>
        private bool disposed = false;
        /// <summary>
        /// The one resource this class owns; it is disposed in Dispose(bool) when disposing is
        /// true.
        /// </summary>
        private Component component = new System.ComponentModel.Component();
        /// <summary>
        /// Reads a "&lt;ps&gt;" pattern set. Built once: a serializer built with a root attribute
        /// generates an assembly each time, and those are never unloaded.
        /// </summary>
        internal static readonly XmlSerializer PatternSetSerializer = new XmlSerializer(typeof(PatternSPDDCSet), new XmlRootAttribute { ElementName = "ps", IsNullable = true });

        #endregion

        #region Constructors
        public Tagging()
        {

        } 
        #endregion
        /// <summary>
        /// Loads the item, reads its previous LSTag2 and LSTag3 values in their stripped form, then
        /// overwrites all four tag columns and commits them in one ExecuteQuery. Returns true on
        /// success. Any exception, including a failed load or update, is logged with the file name
        /// and turns into false, so callers such as TagObject only see the boolean.
        /// </summary>
        public bool SetTaxonomyField(bool bisOnline,
            ClientContext context,
            ListItem listItem,
            List list,
            string strfileName,
            string TagValue,
            string strProfileCheckSum, Web web,ModifyDetails objModifyDetails,bool IsReClass,string TagCompliance)
        {
            try
            {
                string strOldDateTime = string.Empty;
                string strOldTagString = string.Empty;
                string strOldCheckSumString = string.Empty;
                // RequestTimeout is in milliseconds, so 180000 allows each round trip three
                // minutes before the client gives up.
                context.RequestTimeout = 180000;
                context.Load(listItem);
                context.ExecuteQuery();

                // Ticks count 100-nanosecond intervals, so the value stored in LSTag3 is a long
                // integer string, not a formatted date.
                DateTime objModifyTime = objModifyDetails.ByTime;
                strOldDateTime = objModifyTime.Ticks.ToString();

                string spTagValue = GetSPTag(TagValue);
                string spTagCompliance = GetSPTag(TagCompliance);
                string listTag = list.Title;
                try
                {

                    // A null field value makes ToString throw; the surrounding catch then treats
                    // the old tag as empty instead of failing the whole update.
                    if (!String.IsNullOrEmpty(listItem["LSTag2"].ToString()))
                    {
                        strOldTagString = listItem["LSTag2"].ToString();
                        // Stored values are wrapped as "*value;", so GetTagsFromSP strips the
                        // wrapper; for example, "*12345;" yields "12345".
                        strOldTagString = GetTagsFromSP(strOldTagString);
                    }
                    else
                    {
                        strOldTagString = string.Empty;
                    }
                }
                catch
                {
                    strOldTagString = string.Empty;
                }

                try
                {
                    if (!String.IsNullOrEmpty(listItem["LSTag3"].ToString()))
                    {
                        strOldCheckSumString = listItem["LSTag3"].ToString();
                        strOldCheckSumString = GetTagsFromSP(strOldCheckSumString);
                        try
                        {
                            Convert.ToDouble(strOldCheckSumString);
                        }
                        catch (Exception ex)
                        {

                        }
                    }
                    else
                    {
                        strOldCheckSumString = string.Empty;
                    }
                }
                catch
                {
                    strOldCheckSumString = string.Empty;
                }
                // On the online path SystemUpdate writes the columns without changing the item's
                // Modified and Editor values. The other path uses Update, so it sets Modified and
                // Editor itself from objModifyDetails.
                if (bisOnline)
                {
                    listItem["LSTag1"] = spTagValue;
                    // The checksum and ticks get the same "*…;" wrapper that GetTagsFromSP removes
                    // on the next read; for example, checksum "987" is stored as "*987;".
                    listItem["LSTag2"] = "*" + strProfileCheckSum + ";";
                    listItem["LSTag3"] = "*" + strOldDateTime + ";";
                    listItem["LSTag4"] = spTagCompliance;
                    listItem.SystemUpdate();
                    context.ExecuteQuery();
                }
                else
                {
                    // Update would otherwise stamp the current time and user, so the recorded
                    // modification time and editor are written back with the tags.
                    listItem["Modified"] = objModifyDetails.ByTime;
                    listItem["Editor"] = objModifyDetails.ByName;
                    listItem["LSTag1"] = spTagValue;
                    listItem["LSTag2"] = "*" + strProfileCheckSum + ";";
                    listItem["LSTag3"] = "*" + strOldDateTime + ";";
                    listItem["LSTag4"] = spTagCompliance;
                    listItem.Update();
                    context.ExecuteQuery();
                }
                GC.Collect();
                return true;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack trace.
                WriteErrorLog("Error in SetTaxonomy Field on List : " + strfileName + ". Error: " + ex.Message.ToString());
                GC.Collect();
                return false;
            }


        }
        /// <summary>
        /// Convert.ToInt64 returns 0 for a null string, throws FormatException for non-numeric text
        /// and OverflowException outside the long range; nothing is caught here.
        /// </summary>
        public long convertStringToLong(string str)
        {
            long longVal = 0L;
            longVal = Convert.ToInt64(str);
            return longVal;
        }
        /// <summary>
        /// Appends one line to Logs\SPLogs_.txt under the directory of the executing assembly,
        /// creating Logs first if needed. The empty string parts make the file name exactly
        /// "SPLogs_.txt". Every failure, including a locked file or a missing permission, is
        /// swallowed, so logging never throws into the caller.
        /// </summary>
        public void WriteErrorLog(string Error)
        {
                try
                {
                    string executableLocation = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    // TrimEnd prevents a doubled backslash when the directory path already ends in
                    // one.
                    executableLocation = executableLocation.TrimEnd('\\') + "\\Logs";
                    if (!Directory.Exists(executableLocation))
                    {
                        System.IO.Directory.CreateDirectory(executableLocation);

                    }
                    // Each entry is the local time in the current culture's default format, three
                    // spaces, then the message.
                    System.IO.File.AppendAllText(executableLocation + "\\" + "SPLogs_" + "" + "" + ".txt", System.DateTime.Now.ToString() + "   " + Error + System.Environment.NewLine);

                }
                catch
                {

                }

        }
        /// <summary>
        /// Runs the context's pending queries and returns "Success" or a string starting with
        /// "Failed"; it never throws. Throttling (429), service unavailable (503) and timeouts are
        /// retried with a doubling delay. With retryCount 5 and delay 30000 it waits 30, 60, 120,
        /// 240 and 480 seconds, about 15.5 minutes in all, then returns the "Iteration count max
        /// reached" failure.
        /// </summary>
        public string ExecuteQueryWithIncrementalRetry(ClientContext context, int retryCount, int delay, string FunctionName)
        {
             string retValue;
            try
            {
                int retryAttempts = 0;
                int backoffInterval = delay;
                // Bad arguments fail before any request is sent, so a zero retry count never runs
                // the query at all.
                if (retryCount <= 0)
                {
                    retValue = "Failed: Provide a retry count greater than zero.";
                    return retValue;
                }
                if (delay <= 0)
                {
                    retValue = "Failed: Provide a delay greater than zero.";
                    return retValue;
                }

                // Do while retry attempt is less than retry count
                while (retryAttempts < retryCount)
                {
                    try
                    {
                        context.ExecuteQuery();
                        retValue = "Success";
                        return retValue;
                    }
                    catch (WebException wex)
                    {
                        // Response is null when no HTTP response arrived, for example on a
                        // timeout, so the status check is skipped and the message test below
                        // decides.
                        var response = wex.Response as HttpWebResponse;
                        if (response != null)
                        {
                            // Check if request was throttled - http status code 429 
                            // Check is request failed due to server unavailable - http status code 503 
                            if (response.StatusCode == (HttpStatusCode)429 || response.StatusCode == HttpStatusCode.ServiceUnavailable)
                            {
                                //Delay for backoff interval 
                                // Delay for some time so that server can be recovered
                                System.Threading.Thread.Sleep(backoffInterval);

                                //Increment retry attempt and backoff interval for next retry if needed 
                                retryAttempts++;
                                // The delay doubles after each throttled attempt, and continue
                                // goes straight to the next try.
                                backoffInterval = backoffInterval * 2;
                                continue;
                            }

                        }
                        // Timeouts are recognised only by this message text; any other
                        // WebException fails at once without retry.
                        if (wex.Message.Contains("The operation has timed out"))
                        {
                            System.Threading.Thread.Sleep(backoffInterval);

                            //Increment retry attempt and backoff interval for next retry if needed 
                            retryAttempts++;
                            backoffInterval = backoffInterval * 2;
                        }
                        else
                        {
                            // Exceptions from ExecuteQuery that are not WebException are not
                            // caught here; they reach the outer catch and produce "Failed: Outer
                            // Exception, …" without a retry.
                            retValue = "Failed:" + wex.Message.ToString();
                            return retValue;
                        }
                    }
                }
                // Out of retry attempts
                retValue = "Failed: Iteration count max reached.";

            }
            catch (Exception Ex)
            {
                retValue = "Failed: Outer Exception, " + Ex.Message.ToString();
            }
            return retValue;
        }
        /// <summary>
        /// Returns the text between the first '*' and the next ';' after it. "*abc;*def;" gives
        /// "abc", so only the first segment comes back. Null, empty or '*'-free input gives an
        /// empty string, and a '*' with no later ';' gives everything after the '*', as in "x*12"
        /// giving "12".
        /// </summary>
        public string GetTagsFromSP(string oldValue)
        {
            string strTags = string.Empty;
            try
            {

                int index = 0;
                int right = 0;
                if (!String.IsNullOrEmpty(oldValue))
                {
                    index = oldValue.IndexOf('*');
                    if (index >= 0)
                    {
                        strTags = oldValue.Substring(index + 1);
                        right = strTags.IndexOf(';');
                        if (right >= 0)
                        {
                            strTags = strTags.Substring(0, right);
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
            return strTags;
        }
        /// <summary>
        /// Loads the list, the item and its file in separate retried round trips and ignores each
        /// retry result. If a load did not succeed, reading File.Name or the field value throws,
        /// and no exception is caught here. Returns the raw LSTag1 value, still in '*'/';' form,
        /// only when the file name equals strfileName; otherwise it returns an empty string.
        /// </summary>
        public string GetTaxonomyField(ClientContext context, ListItem listItem, List list, string strfileName, string TagValue)
        {
            string strTag = string.Empty;

            context.Load(list);

            ExecuteQueryWithIncrementalRetry(context, 5, 30000, "GetTaxonomyField1");


            context.Load(listItem);
            ExecuteQueryWithIncrementalRetry(context, 5, 30000, "GetTaxonomyField2");
            context.Load(listItem.File);
            ExecuteQueryWithIncrementalRetry(context, 5, 30000, "GetTaxonomyField3");
            string strValue = GetSPTag(TagValue);
            // The == comparison is ordinal and case-sensitive. A null LSTag1 value would make
            // ToString throw.
            if (listItem.File.Name == strfileName)
            {
                strTag = listItem["LSTag1"].ToString();
            }
            context.Load(listItem);
            ExecuteQueryWithIncrementalRetry(context, 5, 30000, "GetTaxonomyField4");

            return strTag;
        }
        /// <summary>
        /// Ensures the list has all four LSTag columns by adding existing site columns from the
        /// root web. Those columns must already exist there, for example through
        /// CheckAndCreateIfSysazoColumnNotExistinWeb. Returns false with ErrorString set at the
        /// first column that fails to add.
        /// </summary>
        public bool CheckAndAddIfSysazoColumnsNotExistInList(ClientContext context, Web web, List list, ref string ErrorString, Guid RootWebID)
        {
            // Any exception outside the per-column blocks, such as a failed initial load, ends up
            // in ErrorString as its message only.
            try
            {
                context.RequestTimeout = 180000;
                context.Load(web);
                context.Load(web.Fields);
                context.Load(list);
                context.Load(list.Fields);
                context.ExecuteQuery();
                bool LSTAG1 = false;
                bool LSTAG2 = false;
                bool LSTAG3 = false;
                bool LSTAG4 = false;
                String[] TagfieldNames = { "LSTag1", "LSTag2", "LSTag3", "LSTag4" };
                FieldCollection fieldsinlist = list.Fields;
                // A column counts as present if its internal name, static name or title matches.
                // The loop returns as soon as all four have been seen, so a list that already has
                // every column costs one round trip.
                foreach (Field fld in fieldsinlist)
                {
                    string internalname = fld.InternalName;
                    string staticname = fld.StaticName;
                    string title = fld.Title;
                    if (internalname == TagfieldNames[0] || staticname == TagfieldNames[0] || title == TagfieldNames[0])
                    {
                        LSTAG1 = true;
                    }
                    if (internalname == TagfieldNames[1] || staticname == TagfieldNames[1] || title == TagfieldNames[1])
                    {
                        LSTAG2 = true;
                    }
                    if (internalname == TagfieldNames[2] || staticname == TagfieldNames[2] || title == TagfieldNames[2])
                    {
                        LSTAG3 = true;
                    }
                    if (internalname == TagfieldNames[3] || staticname == TagfieldNames[3] || title == TagfieldNames[3])
                    {
                        LSTAG4 = true;
                    }
                    if (LSTAG1 && LSTAG2 && LSTAG3 && LSTAG4)
                    {
                        GC.Collect();
                        return true;
                    }
                }
                // Each missing column is handled in turn, in order LSTag1 to LSTag4. For example,
                // a list that already has LSTag1 and LSTag3 runs only the LSTag2 and LSTag4
                // blocks.
                if (!LSTAG1)
                {
                    try
                    {
                        //NEED TO ADD COLUMN "LSTag1"
                        Web rootWeb = context.Site.OpenWebById(RootWebID);
                        // Each block reopens the root web by RootWebID and reloads its fields
                        // before looking up the column, so blocks share no loaded state.
                        context.Load(rootWeb);
                        context.ExecuteQuery();
                        context.Load(rootWeb.Fields);
                        context.ExecuteQuery();
                        FieldCollection fColl = rootWeb.Fields;
                        context.Load(fColl);
                        context.ExecuteQuery();
                        // The lookup runs on the server; if the root web has no such column, the
                        // ExecuteQuery below throws and the catch reports this column by name.
                        Field LSTag1field = fColl.GetByInternalNameOrTitle("LSTag1");
                        context.Load(LSTag1field);
                        context.ExecuteQuery();
                        // Adding the root web's field object links the existing site column to the
                        // list instead of defining a new one; list.Update and the following
                        // ExecuteQuery commit it.
                        list.Fields.Add(LSTag1field);
                        list.Update();
                        context.Load(list);
                        context.ExecuteQuery();
                    }
                    catch (Exception ex)
                    {

                        // Columns added before a failure stay on the list, so a later call only
                        // needs to add the rest.
                        ErrorString = "Failed to Add column LSTag1 Exception: " + ex.Message.ToString();
                        GC.Collect();
                        return false;
                    }

                }
                if (!LSTAG2)
                {
                    try
                    {
                        //NEED TO ADD COLUMN "LSTag2"
                        Web rootWeb = context.Site.OpenWebById(RootWebID);
                        context.Load(rootWeb);
                        context.ExecuteQuery();
                        context.Load(rootWeb.Fields);
                        context.ExecuteQuery();
                        FieldCollection fColl = rootWeb.Fields;
                        context.Load(fColl);
                        context.ExecuteQuery();
                        Field LSTag2field = fColl.GetByInternalNameOrTitle("LSTag2");
                        context.Load(LSTag2field);
                        context.ExecuteQuery();
                        list.Fields.Add(LSTag2field);
                        list.Update();
                        context.Load(list);
                        context.ExecuteQuery();
                    }
                    catch (Exception ex)
                    {
                        ErrorString = "Failed to Add column LSTag2 Exception: " + ex.Message.ToString();
                        GC.Collect();
                        return false;
                    }

                }
                if (!LSTAG3)
                {
                    try
                    {
                        //NEED TO ADD COLUMN "LSTag3"
                        Web rootWeb = context.Site.OpenWebById(RootWebID);
                        context.Load(rootWeb);
                        context.ExecuteQuery();
                        context.Load(rootWeb.Fields);
                        context.ExecuteQuery();
                        FieldCollection fColl = rootWeb.Fields;
                        context.Load(fColl);
                        context.ExecuteQuery();
                        Field LSTag3field = fColl.GetByInternalNameOrTitle("LSTag3");
                        context.Load(LSTag3field);
                        context.ExecuteQuery();
                        list.Fields.Add(LSTag3field);
                        list.Update();
                        context.Load(list);
                        context.ExecuteQuery();
                    }
                    catch (Exception ex)
                    {
                        ErrorString = "Failed to Add column LSTag3 Exception: " + ex.Message.ToString();
                        GC.Collect();
                        return false;
                    }

                }
                if (!LSTAG4)
                {
                    try
                    {
                        //NEED TO ADD COLUMN "LSTag4"
                        Web rootWeb = context.Site.OpenWebById(RootWebID);
                        context.Load(rootWeb);
                        context.ExecuteQuery();
                        context.Load(rootWeb.Fields);
                        context.ExecuteQuery();
                        FieldCollection fColl = rootWeb.Fields;
                        context.Load(fColl);
                        context.ExecuteQuery();
                        Field LSTag4field = fColl.GetByInternalNameOrTitle("LSTag4");
                        context.Load(LSTag4field);
                        context.ExecuteQuery();
                        list.Fields.Add(LSTag4field);
                        list.Update();
                        context.Load(list);
                        context.ExecuteQuery();

                    }
                    catch (Exception ex)
                    {
                        ErrorString = "Failed to Add column LSTag4 Exception: " + ex.Message.ToString();
                        GC.Collect();
                        return false;
                    }

                }
                GC.Collect();
                return true;
            }
            catch (Exception ex)
            {
                ErrorString = ex.Message.ToString();
                GC.Collect();
                return false;
            }
        }
        /// <summary>
        /// Creates any of the four tag columns that are missing as site columns of the given web,
        /// using a schema XML string for each one. Each column is a hidden, unsortable, six-line
        /// rich-text note field with a fresh ID, added to the default view and to all content
        /// types. Returns false with ErrorString set at the first column that fails; any columns
        /// created before that failure remain.
        /// </summary>
        public bool CheckAndCreateIfSysazoColumnNotExistinWeb(ClientContext context, Web web, ref string ErrorString)
        {
            try
            {
                bool LSTAG4 = false;
                String[] TagfieldNames = { "LSTag1", "LSTag2", "LSTag3", "LSTag4" };
                bool LSTAG1 = false;
                bool LSTAG2 = false;
                bool LSTAG3 = false;

                context.RequestTimeout = 180000;
                context.Load(web);
                context.Load(web.Fields);
                // One load fetches the web and its field collection, so the check below needs no
                // further round trips.
                context.ExecuteQuery();

                FieldCollection fieldsinlist = web.Fields;
                // Matching works as in the list check: internal name, static name or title; the
                // method returns early once all four are seen.
                foreach (Field fld in fieldsinlist)
                {
                    string internalname = fld.InternalName;
                    string staticname = fld.StaticName;
                    string title = fld.Title;
                    if (internalname == TagfieldNames[0] || staticname == TagfieldNames[0] || title == TagfieldNames[0])
                    {
                        LSTAG1 = true;
                    }
                    if (internalname == TagfieldNames[1] || staticname == TagfieldNames[1] || title == TagfieldNames[1])
                    {
                        LSTAG2 = true;
                    }
                    if (internalname == TagfieldNames[2] || staticname == TagfieldNames[2] || title == TagfieldNames[2])
                    {
                        LSTAG3 = true;
                    }
                    if (internalname == TagfieldNames[3] || staticname == TagfieldNames[3] || title == TagfieldNames[3])
                    {
                        LSTAG4 = true;
                    }
                    if (LSTAG1 && LSTAG2 && LSTAG3 && LSTAG4)
                    {
                        GC.Collect();
                        return true;
                    }
                }
                if (!LSTAG1)
                {

                    //NEED TO ADD COLUMN "LSTag1"
                    try
                    {
                        // A new GUID per column gives each field ID a value that does not clash
                        // with existing fields; the braces are part of the ID attribute syntax.
                        Guid id = Guid.NewGuid();
                        String fldSchemaXml = "<Field ID='{" + id.ToString() + "}' Type='Note' Name='LSTag1' StaticName='LSTag1' DisplayName='LSTag1' NumLines='6' RichText='TRUE' RichTextMode='FullHtml' IsolateStyles='TRUE' Sortable='FALSE' Hidden='TRUE' />";
                        // AddFieldInternalNameHint makes the server take the Name attribute as the
                        // internal name, so the column can later be found as "LSTag1". The true
                        // argument also adds it to the default view.
                        web.Fields.AddFieldAsXml(fldSchemaXml, true, AddFieldOptions.AddToAllContentTypes | AddFieldOptions.AddFieldInternalNameHint);
                        context.RequestTimeout = 180000;
                        context.ExecuteQuery();

                    }
                    catch (Exception ex)
                    {

                        // Per-column failures store ex.ToString(), which includes the stack trace;
                        // the outer catch stores only the message. Only this message has the ".
                        // Error: " separator.
                        ErrorString = "Failed to create column LSTag1. Error: " + ex.ToString();
                        GC.Collect();
                        return false;
                    }


                }

                if (!LSTAG2)
                {

                    //NEED TO ADD COLUMN "LSTag2"
                    try
                    {
                        Guid id = Guid.NewGuid();
                        String fldSchemaXml = "<Field ID='{" + id.ToString() + "}' Type='Note' Name='LSTag2' StaticName='LSTag2' DisplayName='LSTag2' NumLines='6' RichText='TRUE' RichTextMode='FullHtml' IsolateStyles='TRUE' Sortable='FALSE' Hidden='TRUE' />";
                        web.Fields.AddFieldAsXml(fldSchemaXml, true, AddFieldOptions.AddToAllContentTypes | AddFieldOptions.AddFieldInternalNameHint);
                        context.RequestTimeout = 180000;
                        context.ExecuteQuery();

                    }
                    catch (Exception ex)
                    {
                        ErrorString = "Failed to create column LSTag2" + ex.ToString();
                        GC.Collect();
                        return false;
                    }


                }

                if (!LSTAG3)
                {

                    //NEED TO ADD COLUMN "LSTag3"
                    try
                    {
                        Guid id = Guid.NewGuid();
                        String fldSchemaXml = "<Field ID='{" + id.ToString() + "}' Type='Note' Name='LSTag3' StaticName='LSTag3' DisplayName='LSTag3' NumLines='6' RichText='TRUE' RichTextMode='FullHtml' IsolateStyles='TRUE' Sortable='FALSE' Hidden='TRUE' />";
                        web.Fields.AddFieldAsXml(fldSchemaXml, true, AddFieldOptions.AddToAllContentTypes | AddFieldOptions.AddFieldInternalNameHint);
                        context.RequestTimeout = 180000;
                        context.ExecuteQuery();

                    }
                    catch (Exception ex)
                    {
                        ErrorString = "Failed to create column LSTag3" + ex.ToString();
                        GC.Collect();
                        return false;
                    }


                }

                if (!LSTAG4)
                {

                    //NEED TO ADD COLUMN "LSTag4"
                    try
                    {
                        Guid id = Guid.NewGuid();
                        String fldSchemaXml = "<Field ID='{" + id.ToString() + "}' Type='Note' Name='LSTag4' StaticName='LSTag4' DisplayName='LSTag4' NumLines='6' RichText='TRUE' RichTextMode='FullHtml' IsolateStyles='TRUE' Sortable='FALSE' Hidden='TRUE' />";
                        web.Fields.AddFieldAsXml(fldSchemaXml, true, AddFieldOptions.AddToAllContentTypes | AddFieldOptions.AddFieldInternalNameHint);
                        context.RequestTimeout = 180000;
                        context.ExecuteQuery();

                    }
                    catch (Exception ex)
                    {
                        ErrorString = "Failed to create column LSTag4" + ex.ToString();
                        GC.Collect();
                        return false;
                    }


                }

                GC.Collect();
                return true;
            }
            catch (Exception ex)
            {
                ErrorString = ex.Message.ToString();
                GC.Collect();
                return false;
            }
        }
        /// <summary>
        /// Sends a server-side filtered query and needs one round trip. Returns true if any field's
        /// internal name equals fieldName exactly; titles and static names are not checked.
        /// </summary>
        private bool ContainsField(string fieldName, List list)
        {
            IEnumerable<Field> fields = list.Context.LoadQuery(list.Fields.Where(f => f.InternalName == fieldName));
            list.Context.ExecuteQuery();
            return fields.Any();
        }
        /// <summary>
        /// Joins the entries in order with no separator. An empty list gives an empty string, a
        /// null entry adds nothing, and a null list makes foreach throw.
        /// </summary>
        public string GetComplianceTag(List<string> listTagString)
        {
            string TagString = string.Empty;
            foreach (string strString in listTagString)
            {
                TagString = TagString + strString;
            }
            return TagString;
        }
        /// <summary>
        /// Merges serialized pattern sets into one. A null list gives an empty string. A single
        /// entry is returned unchanged, without parsing. With several entries, each non-empty one
        /// is deserialized as a "&lt;ps&gt;" set. Named patterns are collected by name, and the
        /// first occurrence wins. For example, sets {A} and {A, B} give A from the first set and B
        /// from the second. Any exception, such as malformed XML, makes the result an empty string.
        /// </summary>
        public String GetTagString(List<string> listTagString, bool bForDB = false)
        {
            try
            {
                string TagString = string.Empty;
                Dictionary<string, PatternElement> dictPatterns = new Dictionary<string, PatternElement>();
                if (listTagString != null)
                {
                    if (listTagString.Count == 1)
                    {
                        TagString = listTagString[0];
                    }
                    else
                    {
                        foreach (string strString in listTagString)
                        {
                            if (!String.IsNullOrEmpty(strString))
                            {
                                PatternSPDDCSet patternsSPSet = null;
                                // Uses the shared static serializer instead of building one per
                                // entry.
                                XmlSerializer serializer = PatternSetSerializer;
                                using (StringReader reader = new StringReader(strString))
                                {
                                    patternsSPSet = (PatternSPDDCSet)serializer.Deserialize(reader);
                                    foreach (var value in patternsSPSet.PatternsSP)
                                    {
                                        // Patterns with no name are dropped, since the name is the
                                        // dictionary key.
                                        if (!string.IsNullOrEmpty(value.Name))
                                        {
                                            PatternElement objPattern = new PatternElement();
                                            objPattern.RiskLevel = value.RiskLevel;
                                            objPattern.Confidence = value.Confidence;
                                            objPattern.count = value.Count;
                                            objPattern.Monetary = value.Monetary;
                                            if (bForDB)
                                            {
                                                // Template names are copied only for the database
                                                // form, matching GetSerializeString, which writes
                                                // the <t> element only then.
                                                objPattern.TemplateNames = value.TemplateNames;
                                            }
                                            if (!dictPatterns.ContainsKey(value.Name))
                                            { dictPatterns.Add(value.Name, objPattern); }
                                        }
                                    }
                                }
                            }
                        }
                        // If no entry yields a named pattern, the result stays empty rather than
                        // "<ps></ps>".
                        if (dictPatterns.Count != 0)
                        {
                            TagString = GetSerializeString(dictPatterns, bForDB);
                        }
                    }
                }
                return TagString;
            }
            catch (Exception ex)
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Builds "&lt;ps&gt;" with one "&lt;p&gt;" per entry, in dictionary enumeration order.
        /// Each "&lt;p&gt;" holds name, risk level, count, confidence and monetary value, plus
        /// "&lt;t&gt;" template names when bForDB is true. An empty dictionary gives
        /// "&lt;ps&gt;&lt;/ps&gt;". Values are concatenated directly into the markup.
        /// </summary>
        public String GetSerializeString(Dictionary<string, PatternElement> mapPatternCollection, bool bForDB = false)
        {
            string patternsStr = string.Empty;
            foreach (KeyValuePair<string, PatternElement> pattern in mapPatternCollection)
            {
                patternsStr += "<p><n>" + pattern.Key + "</n><rl>" + pattern.Value.RiskLevel + "</rl><c>" + pattern.Value.count + "</c><cn>" + pattern.Value.Confidence + "</cn><mv>" + pattern.Value.Monetary + "</mv>";
                if (bForDB == true)
                {
                    patternsStr += "<t>" + pattern.Value.TemplateNames + "</t>";
                }
                patternsStr += "</p>";
            }
            return "<ps>" + patternsStr + "</ps>";
        }
        public string GetSPTag(string strTag)
        {
            string strFetchedTag = string.Empty;
            strFetchedTag = strTag.Replace('<', '*');
            strFetchedTag = strFetchedTag.Replace('>', ';');
            return strFetchedTag;
        }
        /// <summary>
        /// Reverses GetSPTag by turning every '*' into '&lt;' and every ';' into '&gt;'. Any '*' or
        /// ';' that was already in the original text is converted as well, so the round trip is
        /// exact only for text without those characters.
        /// </summary>
        public string GeDDTag(string strTag)
        {
            string strFetchedTag = string.Empty;
            strFetchedTag = strTag.Replace("*", "<");
            strFetchedTag = strFetchedTag.Replace(";", ">");
            return strFetchedTag;
        }
        /// <summary>
        /// Clears LSTag1 and LSTag2 only when the item's file name equals strfileName; LSTag3 and
        /// LSTag4 are left as they are. File.Name must already be loaded, or reading it throws. The
        /// retried ExecuteQuery runs whether or not anything was changed, and its result string is
        /// ignored.
        /// </summary>
        public void RemoveTaxonomyTag(ClientContext context, ListItem listItem, List list, string strfileName, string TagValue, string strProfileCheckSum, bool bisOnline)
        {

            if (listItem.File.Name == strfileName)
            {

                listItem["LSTag1"] = string.Empty;
                listItem["LSTag2"] = string.Empty;
                if (bisOnline)
                {
                    // As in SetTaxonomyField, the online path uses SystemUpdate so that clearing
                    // the tags does not change Modified or Editor.
                    listItem.SystemUpdate();
                }
                else
                {
                    listItem.Update();
                }
            }
            context.Load(listItem);
            ExecuteQueryWithIncrementalRetry(context, 5, 30000, "RemoveTaxonomyTag1");

        }
        /// <summary>
        /// Connects to a fixed site with fixed credentials and reads every item of the list titled
        /// "MyDoc1". It returns LSTag1 of the item whose FileRef equals one fixed path. Any
        /// exception is swallowed and leaves the result empty, and the context is always disposed
        /// in finally.
        /// </summary>
        public string testTagging()
        {
            string strTag = string.Empty;
            int counter = 0;
            ClientContext context = null;
            try
            {
                 NetworkCredential tempCredentials = new NetworkCredential("administrator", "<password>", "<domain>");
                string siteURL = "http://sharepoint.example:1856/";
                context = new ClientContext(siteURL);
                context.Credentials = tempCredentials;
                context.AuthenticationMode = ClientAuthenticationMode.Default;
                // Every request from this context passes through the handler below, which adds an
                // authentication header.
                context.ExecutingWebRequest += new EventHandler<WebRequestEventArgs>(clientContext_ExecutingWebRequest);
                context.Load(context.Web); //load basic properties of the site object to make sure the given url is that of a SharePoint website
                context.ExecuteQuery();
                ListItemCollectionPosition pos = null;
                List osList = context.Web.Lists.GetByTitle("MyDoc1");
                // With a null position, the query returns the first page of all items in the list.
                CamlQuery camlQuery = CamlQuery.CreateAllItemsQuery();
                camlQuery.ListItemCollectionPosition = pos;
                ListItemCollection collListItem = osList.GetItems(camlQuery);
                context.Load(collListItem);
                context.ExecuteQuery();
                bool blnExist = true;
                context.Load(osList);
                context.ExecuteQuery();
                context.Load(collListItem);
                context.ExecuteQuery();
                if (blnExist)
                {
                    {
                        foreach (ListItem li in collListItem)
                        {
                            // Each item is loaded again in its own round trip, so the number of
                            // round trips grows with the item count.
                            context.Load(li);
                            context.ExecuteQuery();
                            string strTagFieldName = li["FileRef"].ToString();
                            counter++;
                            if (strTagFieldName == "MyDoc1/regex data extensions (82) - Copy/data.pages")
                            {
                                string tagValue = (string)li["LSTag1"];
                                strTag = tagValue;
                                // The update is only queued here; the ExecuteQuery after the loop
                                // sends it.
                                li.Update();
                            }
                        }
                    }
                }
                context.ExecuteQuery();
            }
            catch (Exception ex)
            {
            }
            finally
            {
                if (context != null)
                {
                    context.Dispose();
                }
            }
            return strTag;
        }
        /// <summary>
        /// Adds X-FORMS_BASED_AUTH_ACCEPTED set to "f" to each request, which tells SharePoint not
        /// to offer forms-based sign-in, so the context's credentials are used. The catch rethrows
        /// unchanged.
        /// </summary>
        private static void clientContext_ExecutingWebRequest(object sender, WebRequestEventArgs e)
        {
            try
            {
                e.WebRequestExecutor.WebRequest.Headers.Add("X-FORMS_BASED_AUTH_ACCEPTED", "f");
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Tags one item through a separate Tagging instance, which is disposed afterwards. Returns
        /// true only when strTagstring and itemName are non-empty, the profile checksum string is
        /// non-empty, and SetTaxonomyField succeeds. Any exception, such as a null objProfile, is
        /// swallowed and gives false.
        /// </summary>
        public bool TagObject(bool bisOnline,Profile objProfile, ClientContext context, List lst, ListItem listItem, string itemName,
           string itemPath, Web web, string siteCollectionURL, string strTagstring, string strLastModifyTime, ModifyDetails objModifyDetails,bool IsReClass,string strTagCompliance)
        {
            Tagging objTaggings = new Tagging();
            string strprofileName = string.Empty;
            bool TagCheck = false;
            try
            {

                if (!string.IsNullOrEmpty(strTagstring) && !string.IsNullOrEmpty(itemName))
                {


                    // The checksum goes to SetTaxonomyField as a string and is stored there as
                    // "*checksum;" in LSTag2.
                    string strprofileCheckSum = objProfile.ProfileChecksum.ToString();
                    if (!string.IsNullOrEmpty(strprofileCheckSum))
                    {
                        if (objTaggings.SetTaxonomyField(bisOnline,context, listItem, lst, itemName, strTagstring, strprofileCheckSum, web, objModifyDetails, IsReClass,strTagCompliance))
                        {
                            TagCheck = true;
                        }

                    }
                }
            }
            catch (Exception ex)
            {

            }
            if (objTaggings != null)
            {
                objTaggings.Dispose();
            }
            return TagCheck;

        }
        /// <summary>
        /// Follows the standard Dispose pattern, then forces a full collection and waits for
        /// pending finalizers. Any exception is swallowed, so Dispose never throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Dispose(true);
                GC.SuppressFinalize(this);
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch
            {

            }
        }
        /// <summary>
        /// When disposing is true, managed resources, here the Component, are released. The flag
        /// makes repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    component.Dispose();
                }
                disposed = true;
            }
        }
    }
}
