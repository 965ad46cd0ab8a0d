using DAL;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.Serialization;
using Microsoft.SharePoint.Client;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using XMLManager;
using File = System.IO.File;

namespace OneDriveClassifier
{
    /// <summary>
    /// Class used to Reclassify or Declassify the Objects from the SharePoint Online
    /// </summary>
    public class ODREDEClassification
    {
        /// <summary>
        /// Gets or Sets the error while executing the engine.  
        /// </summary>
        public string ErrorString = "";

        /// <summary>
        /// Profile Class Object 
        /// </summary>
        private Profile m_ObjProfile;

        /// <summary>
        /// Function to decrypt the passed encrypted string. 
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private static string DecryptString(string input)
        {
            // Reverses the whole string first, so the hex pairs are read from the end of the
            // stored value backwards, and each pair is then parsed as one byte. Worked example:
            // the input "14" reversed is "41", which is parsed as 0x41 = 65.
            input = new string(input.Reverse().ToArray());
            string result = "";
            while (input.Length > 0)
            {
                // Takes two hex digits at a time; when an odd length leaves one character, that
                // single digit is parsed alone, and the loop then ends because the remainder has
                // become empty.
                string stringByte = input.Length > 1 ? input.Substring(0, 2) : input;
                input = input.Length > 2 ? input.Substring(2) : "";

                // Convert.ToByte with base 16 throws on any character that is not a hex digit; the
                // callers catch that and, for the two parse messages they test, use the stored
                // value unchanged as the password.
                Byte letter = Convert.ToByte(stringByte, 16);

                int b = letter;
                // The XOR runs on an int, but the cast back to Byte keeps only the low eight bits,
                // so only the low byte of 9000 affects the output. Continuing the example: 65 ^
                // 9000 = 9065, and (Byte)9065 = 9065 − 35 × 256 = 105, which becomes the character
                // 'i'.
                b = b ^ 9000;
                Byte orginalletter = (Byte)b;

                // Each pair yields one character in the range 0–255, so the result has half as
                // many characters as the input, rounded up.
                result += (char)orginalletter;

            }
            return result;

        }

        /// <summary>
        /// Function to record error in Log File and Clear logs
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="Error"></param>
        public void WriteErrorLog(string fileName, string Error, string LogFolderpath = "", bool bIsFailed = false, bool bIsSQL = false)
        {
            // The whole body sits in a try with an empty catch, so writing a log line can never
            // throw into the caller; a failed write just loses that message.
            try
            {
                // An empty folder argument means the default Logs\ODLog folder beside the
                // executing assembly; every call in this class passes only a file name and a
                // message, so all of them land there.
                if (string.IsNullOrEmpty(LogFolderpath))
                {
                    // Get current path
                    string directoryName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    LogFolderpath = directoryName.TrimEnd('\\') + "\\Logs\\ODLog";
                }

                // The folder is never created here; if it does not exist the message is silently
                // dropped and no size cleanup happens either.
                if (Directory.Exists(LogFolderpath))
                {
                    // Appends to <fileName>.txt one line made of the local time, six spaces and
                    // the message, so fileName picks the log file, for example
                    // ODReclassification.txt or ODSQL.txt.
                    File.AppendAllText(LogFolderpath + "\\" + fileName + ".txt", DateTime.Now.ToString() + "      " + Error + Environment.NewLine);
                    // After every append all .txt files in the folder are checked, not only the
                    // one just written, so this loop is the only size control the logs have.
                    IEnumerable<string> logFiles = Directory.EnumerateFiles(LogFolderpath, "*.txt");

                    foreach (string currentFile in logFiles)
                    {
                        if (File.Exists(currentFile))
                        {
                            // A file over 1 MB (more than 1,048,576 bytes) is deleted outright
                            // rather than trimmed, and the next message to that name starts a
                            // fresh file. A file of exactly 1 MB stays, because the test is
                            // strictly greater than.
                            if (GetFileSizeInMB(currentFile) > 1)
                            {
                                File.Delete(currentFile);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns a file's size in mebibytes by dividing its byte length by 1024 twice, for
        /// example 1,572,864 bytes gives 1.5. Any exception, such as the file vanishing between
        /// listing and measuring, yields 0.0, so that file is not deleted by the caller.
        /// </summary>
        private double GetFileSizeInMB(string str_FilePath)
        {
            double Filesize = 0.0;
            try
            {

                FileInfo info = new FileInfo(str_FilePath);
                long size = info.Length;
                // The float divisors keep the fraction; with integer division a 1.9 MB file would
                // read as 1 and never pass the greater-than-1 test.
                Filesize = (size / 1024f) / 1024f;
            }
            catch (Exception)
            {
            }
            return Filesize;
        }

        /// <summary>
        /// Builds a folder path from the entry assembly's file location by forcing a trailing
        /// backslash, taking the parent through Directory.GetParent and then stepping one more
        /// level up with Parent.
        /// </summary>
        internal static string GetCurrentPath
        {
            get
            {
                string startupPath = System.Reflection.Assembly.GetEntryAssembly().Location;
                string path = startupPath.TrimEnd('\\');
                DirectoryInfo objDir = Directory.GetParent(path.EndsWith("\\") ? path : path + "\\");

                string dir = objDir.Parent.FullName;
                return dir;
            }
        }

        /// <summary>
        /// Same reversed-hex, XOR and low-byte scheme as DecryptString, but each byte is mapped
        /// through the system ANSI code page, and the method never throws: any failure ends
        /// decoding and returns the characters produced so far.
        /// </summary>
        internal static string DecryptString2(string inputString)
        {
            StringBuilder sb = new StringBuilder();

            try
            {
                string cryptoString = "";
                // Builds the reversed string one character at a time; the result is the same as
                // reversing the character array.
                foreach (char item in inputString.Reverse())
                {
                    cryptoString = cryptoString + item;
                }

                while (cryptoString.Length != 0)
                {
                    // Always takes exactly two characters; with an odd length the last
                    // Substring(0, 2) throws, the catch below ends the loop, and the final lone
                    // digit is dropped from the result.
                    string stringByte = cryptoString.Substring(0, 2);
                    cryptoString = cryptoString.Substring(2);
                    long lnVal = Convert.ToInt64(stringByte, 16);
                    int byteval = Convert.ToInt32(lnVal);

                    // As in DecryptString, only the low byte of the XOR result survives the byte
                    // cast below.
                    byteval ^= 9000;

                    // Convert number to ASCII
                    byte[] ba = new Byte[1];
                    ba[0] = (byte)byteval;
                    // Converts the single byte from Encoding.Default to UTF-16 and keeps the first
                    // output byte as the character; for bytes below 0x80 this is the same value,
                    // so ASCII input decodes here exactly as it does in DecryptString.
                    byte[] baout = Encoding.Convert(Encoding.Default, Encoding.Unicode, ba);

                    // Conversion complete.  Add the character to the download buffer
                    sb.Append(Convert.ToChar(baout[0]));
                }
            }
            catch
            {
                // nothing to do here this is expected to happen .
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes one row to tblODErrorInfo describing a failed item, stamped with this machine's
        /// name and the current local time. The classifier type is a short code such as RCOD or
        /// DCOD in this class, and every call here passes empty strings for ObjectName and
        /// ObjectType. Because ExecuteCommand swallows its own SQL failures, this method's catch
        /// only sees errors raised while building the parameters; database failures end up in the
        /// ODSQL text log instead.
        /// </summary>
        public void logError(int nProfileId, string CentralAdminURL, string ClassifierType, string AbsolutePath, string ListItemName, int id, string siteURL, string WebURL, string ListName, string ObjectName, string ObjectType, string ErrorMsg, string Criticality)
        {
            try
            {
                DateTime currentDateTime = DateTime.Now;

                // Produces the same text as the format "yyyy-MM-dd HH:mm:ss": a 24-hour clock,
                // two-digit fields and a space between date and time. The value is sent as a
                // string, so the column's type decides how the database converts and stores it.
                string currentTime = currentDateTime.ToString("yyyy") + "-" + currentDateTime.ToString("MM") + "-" + currentDateTime.ToString("dd") + " " + currentDateTime.ToString("HH") + ":" + currentDateTime.ToString("mm") + ":" + currentDateTime.ToString("ss");

                // All values travel as parameters, so quotes or brackets in paths and messages
                // cannot break the statement; parameters are matched by name, so their order here
                // need not follow the method's argument order.
                string sql = "INSERT INTO [tblODErrorInfo] (ProfileId,CentralAdminURL,ClassifierType,AgentServer,AbsolutePath,ListItemName,ListItemId,SiteCollectionURL,WebURL,ListName,ObjectType,ObjectName,ErrorMessage,ErrorTime,Criticality) Values (@ProfileId, @CentralAdminURL, @ClassifierType, @AgentServer, @AbsolutePath, @ListItemName, @ListItemId, @SiteCollectionURL, @WebURL, @ListName, @ObjectType, @ObjectName, @ErrorMessage, @ErrorTime, @Criticality)";

                ExecuteCommand(sql,
                    new SqlParameter("@ProfileId", nProfileId),
                    new SqlParameter("@CentralAdminURL", CentralAdminURL),
                    new SqlParameter("@ClassifierType", ClassifierType),
                    new SqlParameter("@AgentServer", Environment.MachineName),
                    new SqlParameter("@AbsolutePath", AbsolutePath),
                    new SqlParameter("@ListItemName", ListItemName),
                    new SqlParameter("@ListItemId", id),
                    new SqlParameter("@SiteCollectionURL", siteURL),
                    new SqlParameter("@WebURL", WebURL),
                    new SqlParameter("@ListName", ListName),
                    new SqlParameter("@ObjectType", ObjectType),
                    new SqlParameter("@ObjectName", ObjectName),
                    new SqlParameter("@ErrorMessage", ErrorMsg),
                    new SqlParameter("@ErrorTime", currentTime),
                    new SqlParameter("@Criticality", Criticality));
            }
            catch (Exception error)
            {
                // Only the message text is logged here; the row that was meant to be written is
                // lost.
                WriteErrorLog("ODSQL", "Error " + error.Message.ToString());
            }
        }

        /// <summary>
        /// Function to execute the SQL command on the Centraldb
        /// </summary>
        /// <param name="sqlCommand"></param>
        /// <param name="parameters"></param>
        private void ExecuteCommand(string sqlCommand, params SqlParameter[] parameters)
        {
            // Opens a new connection for every command and closes it when done, so there is no
            // shared connection or transaction and each insert, update or delete commits on its
            // own. Every failure, including a bad connection string, is written to the ODSQL log
            // and swallowed, so callers cannot tell whether the statement ran.
            try
            {
                // The connection string is rebuilt on each call from m_ObjProfile, so the database
                // written to is that of whichever profile the current site group set last.
                using (SqlConnection connection = new SqlConnection(GetCentralDbConnString()))
                using (SqlCommand command = new SqlCommand(sqlCommand, connection))
                {
                    // Parameters are added only when some were passed. Parameters that the
                    // statement text never references are still sent and simply ignored, which
                    // lets the declassification code pass the same three parameters to either its
                    // DELETE or its UPDATE.
                    if (parameters != null && parameters.Length > 0)
                    {
                        command.Parameters.AddRange(parameters);
                    }

                    connection.Open();
                    command.ExecuteNonQuery();
                    connection.Close();

                }
            }
            catch (Exception error)
            {
                WriteErrorLog("ODSQL", "Error " + error.Message.ToString());
            }
        }

        /// <summary>
        /// Function to get Central Database connection string
        /// </summary>
        /// <returns>string</returns>
        private string GetCentralDbConnString()
        {
            // Returns an empty string when m_ObjProfile is null; opening a connection with it then
            // throws, and ExecuteCommand logs that to ODSQL instead of writing to the database.
            string dbConnString = string.Empty;
            SqlConnectionStringBuilder connString = new SqlConnectionStringBuilder();
            string strFilePath = GetCurrentPath + @"\dbinfo.dat";

            if (m_ObjProfile != null)
            {
                string DBConnectionString = m_ObjProfile.DBConnectionString.ToString();
                // DBConnectionString is tag-delimited text whose values are taken by splitting on
                // "</" and keeping what follows the last ">" in each piece. Worked example with
                // made-up tags: "<a>srv</a><b>db</b><c>usr</c><d>pw</d><e>1</e>" splits into
                // "<a>srv", "a><b>db", "b><c>usr", "c><d>pw", "d><e>1" and "e>", giving server
                // srv, database db, user usr, password pw and flag 1. Values are read by position,
                // so the five fields must appear in that order.
                string[] con = Regex.Split(DBConnectionString, "</");

                string serverName = Regex.Split(con[0], ">").LastOrDefault();
                string DbName = Regex.Split(con[1], ">").LastOrDefault();

                string SQLUserName = Regex.Split(con[2], ">").LastOrDefault();

                string SQLPassword = Regex.Split(con[3], ">").LastOrDefault();

                // The fifth value is the Windows-authentication flag; fewer than five pieces makes
                // this indexing throw, which ExecuteCommand catches and logs.
                string IsWindowsAuth = Regex.Split(con[4], ">").LastOrDefault();

                if (con.Length > 3)
                {
                    connString.DataSource = serverName;
                    connString.IntegratedSecurity = true;

                    // A flag of 0 switches to SQL authentication with the user name and a password
                    // passed through the external decryption helper; any other integer keeps
                    // integrated security, and a non-numeric flag makes int.Parse throw.
                    if (int.Parse(IsWindowsAuth) == 0)
                    {
                        connString.IntegratedSecurity = false;
                        connString.UserID = SQLUserName;
                        connString.Password = SysazoEncryption.DecryptString(SQLPassword);
                    }
                    connString.InitialCatalog = DbName;

                }

                // The builder writes the boolean as "Integrated Security=True"; that text is
                // rewritten to the SSPI form for Windows logins, and the "False" form is removed
                // for SQL logins so only the user ID and password remain.
                dbConnString = connString.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI").Replace("Integrated Security=False", "");

            }

            return dbConnString;
        }

        /// <summary>
        /// Function to get database connection string
        /// </summary>
        /// <param name="ObjProfile"></param>
        /// <returns>string</returns>
        private string GetDbConnString(Profile ObjProfile)
        {
            // Builds a connection string for a given profile from the same positional format as
            // GetCentralDbConnString, but through DataAccessLayer.DatabaseInfo and with a longer
            // connect timeout; any parsing or decryption failure is swallowed and yields an empty
            // string.
            string DBConnString = "";
            try
            {
                DataAccessLayer.DatabaseInfo dbInfo = new DataAccessLayer.DatabaseInfo();
                string DBConnectionString = ObjProfile.DBConnectionString.ToString();
                string[] con = Regex.Split(DBConnectionString, "</");
                string serverName = Regex.Split(con[0], ">").LastOrDefault();
                string DbName = Regex.Split(con[1], ">").LastOrDefault();
                string SQLUserName = Regex.Split(con[2], ">").LastOrDefault();
                string SQLPassword = Regex.Split(con[3], ">").LastOrDefault();
                string IsWindowsAuth = Regex.Split(con[4], ">").LastOrDefault();

                // Only a flag of exactly 0 turns Windows authentication off and decrypts the
                // password; for any other value the DatabaseInfo default decides the mode and the
                // password is kept as stored.
                if (int.Parse(IsWindowsAuth) == 0)
                {
                    dbInfo.WindowsAuthentication = false;
                    SQLPassword = SysazoEncryption.DecryptString(SQLPassword);
                }
                dbInfo.ServerName = serverName;
                dbInfo.DatabaseName = DbName;
                dbInfo.UserName = SQLUserName;
                dbInfo.Password = SQLPassword;

                SqlConnectionStringBuilder objConBuilder = new SqlConnectionStringBuilder();
                objConBuilder.InitialCatalog = dbInfo.DatabaseName;
                objConBuilder.DataSource = dbInfo.ServerName;
                // The connect timeout is 120 seconds, against the SqlClient default of 15.
                objConBuilder.ConnectTimeout = 120;

                // ServicePointManager is process-wide, so OR-ing in TLS 1.2 here affects every
                // later HTTP connection the process opens, not only this database; protocols
                // already enabled stay enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

                if (dbInfo.WindowsAuthentication)
                {
                    objConBuilder.IntegratedSecurity = true;
                }
                else
                {
                    objConBuilder.UserID = dbInfo.UserName;
                    objConBuilder.Password = dbInfo.Password;
                }
                DBConnString = objConBuilder.ConnectionString;
                // The integrated-security text is rewritten to SSPI only when Windows
                // authentication is on; with SQL authentication the builder output is returned as
                // built.
                if (dbInfo.WindowsAuthentication)
                {
                    DBConnString = DBConnString.Replace("Integrated Security=True", "Integrated Security=SSPI");
                }
            }
            catch (Exception)
            {
            }
            return DBConnString;
        }

        /// <summary>
        /// Re-runs classification on the given files and refreshes their tags and database records.
        /// All records are treated as sharing the first record's ProfileId and CentralAdminURL;
        /// they are grouped by site collection, and a site is processed only if that profile has a
        /// Sharefolder for it with SiteCollectionSelected set to 1. Each distinct AbsolutePath is
        /// resolved, filtered by the profile's file mask and OCR setting, classified and tagged,
        /// and its status text is flushed to cache files. After each site, and once more at the
        /// end, cached Success and Failed files are moved into the TempFileServer folders.
        /// </summary>
        public void ClassifySelectedOD(List<ODDeclassification> pODReclassificationDetail, Lazy<List<Profile>> pProfileList)
        {
            WriteErrorLog("ODReclassification", "Reclassification function entered");

            try
            {
                // The folder of the executing assembly is the root for the DDCModule\OneDrCache
                // folders used when moving cached status files.
                string directoryName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                // An empty list skips straight to the final file move; that move reads
                // m_ObjProfile.Name, so unless an earlier call on this instance set m_ObjProfile
                // it throws, and its empty catch leaves everything in place.
                if (pODReclassificationDetail.Count > 0)
                {
                    // Grouping by SiteCollectionURL lets each site collection share one profile
                    // lookup, one credential set and one ClientContext.
                    IEnumerable<IGrouping<string, ODDeclassification>> sortedResult = pODReclassificationDetail.ToList().GroupBy(x => x.SiteCollectionURL);
                    WriteErrorLog("ODReclassification", "Profile ID: " + pODReclassificationDetail.FirstOrDefault().ProfileId + " and Object Count: " + pODReclassificationDetail.Count.ToString());

                    foreach (IGrouping<string, ODDeclassification> currentGroup in sortedResult)
                    {
                        string siteURL = currentGroup.FirstOrDefault().SiteCollectionURL;
                        // The profile ID and central admin URL come from the first record of the
                        // whole batch, not of this group, so every group is handled under the same
                        // profile.
                        string profileID = pODReclassificationDetail.FirstOrDefault().ProfileId;
                        // int.Parse runs before the group's own try, so a non-numeric ProfileId
                        // throws to the method's outer catch, which ends the whole run and skips
                        // the final cache move as well.
                        int nProfileId = int.Parse(profileID);
                        string CentralAdminURL = pODReclassificationDetail.FirstOrDefault().CentralAdminURL;
                        WriteErrorLog("ODReclassification", "Site Collection URL: " + siteURL);
                        WriteErrorLog("ODReclassification", "Objects under the above Site Collection: " + currentGroup.Count().ToString());
                        bool bIsSiteCollectionURL = false;

                        // Copies the group's fields into fresh ODDeclassification objects; this
                        // copy is what the site-level code groups by AbsolutePath and what the
                        // failure handlers walk to log one error per file.
                        List<ODDeclassification> listReclassify = new List<ODDeclassification>();
                        for (int i = 0; i < currentGroup.Count(); i++)
                        {
                            ODDeclassification reclassifyObj = new ODDeclassification();
                            reclassifyObj.ContentType = currentGroup.ElementAt(i).ContentType;
                            reclassifyObj.ListItemId = currentGroup.ElementAt(i).ListItemId;
                            reclassifyObj.ListName = currentGroup.ElementAt(i).ListName;
                            reclassifyObj.ProfileId = currentGroup.ElementAt(i).ProfileId;
                            reclassifyObj.SiteCollectionURL = currentGroup.ElementAt(i).SiteCollectionURL;
                            reclassifyObj.WebURL = currentGroup.ElementAt(i).WebURL;
                            reclassifyObj.AbsolutePath = currentGroup.ElementAt(i).AbsolutePath;
                            reclassifyObj.CentralAdminURL = currentGroup.ElementAt(i).CentralAdminURL;
                            reclassifyObj.ObjectName = currentGroup.ElementAt(i).ObjectName;
                            reclassifyObj.ObjectType = currentGroup.ElementAt(i).ObjectType;
                            reclassifyObj.ListItemName = currentGroup.ElementAt(i).ListItemName;
                            listReclassify.Add(reclassifyObj);
                        }

                        try
                        {
                            // The Lazy profile list is materialised on the first access to Value;
                            // a failure while loading it is caught by this group's catch and
                            // recorded against every file in the group.
                            IEnumerable<Profile> lstProfile = pProfileList.Value.AsEnumerable<Profile>().Where(profile => profile.ProfileID == nProfileId);
                            Profile ObjProfile = lstProfile.FirstOrDefault();
                            // m_ObjProfile must be set before anything in this group writes to
                            // SQL, since ExecuteCommand builds its connection string from it; when
                            // no profile has this ID it becomes null and this group's database
                            // writes fail into the ODSQL log.
                            m_ObjProfile = ObjProfile;

                            if (ObjProfile != null)
                            {
                                // A site qualifies only when a Sharefolder's FolderPath equals the
                                // site URL exactly (an ordinal, case-sensitive comparison, so a
                                // trailing slash or different casing is enough to miss) and its
                                // SiteCollectionSelected is 1.
                                IEnumerable<Sharefolder> objSF = ObjProfile.Dataset.Sharefolders.Where(x => x.FolderPath.Equals(siteURL)).Where(y => y.SiteCollectionSelected == 1);
                                if (objSF.Count() != 0)
                                    bIsSiteCollectionURL = true;       // Path exist in dataset and site collection is also selected
                            }

                            if (bIsSiteCollectionURL)
                            {
                                WriteErrorLog("ODReclassification", "Profile Found with site collection selected in it");
                                // The DataDiscovery engine built from the profile is handed by
                                // reference to every ClassifyListItemMain call for this site and
                                // is disposed in the context's finally block.
                                DDEngine.DataDiscovery objDD = new DDEngine.DataDiscovery(ObjProfile);

                                if (pODReclassificationDetail.Count > 0)
                                {
                                    #region Sysazo DLLs

                                    string Username = ObjProfile.Dataset.Username;
                                    string password = "";
                                    try
                                    {
                                        // The stored dataset password is decoded with
                                        // DecryptString. If decoding fails with one of the two
                                        // parse messages tested below, the stored text is used as
                                        // the password as it stands; any other exception leaves
                                        // the password empty.
                                        password = DecryptString(ObjProfile.Dataset.Password);
                                    }
                                    catch (Exception ex1)
                                    {
                                        if (ex1.Message.Contains("Could not find any recognizable digits.") || ex1.Message.Contains("Additional non-parsable characters"))
                                        {
                                            password = ObjProfile.Dataset.Password;
                                        }
                                    }

                                    SPCredentials m_SPCredentials = new SPCredentials
                                    {
                                        Site = siteURL,
                                        UserName = Username,
                                        Password = password
                                    };
                                    #endregion Sysazo DLLs

                                    // One ClientContext serves every file in this site group; it
                                    // is disposed in the finally at the end of the group, whatever
                                    // happens inside.
                                    ClientContext objClientContext = new ClientContext(siteURL);
                                    try
                                    {
                                        #region "Sysazo Changes for obtaining the client context"
                                        objClientContext.Credentials = CredentialHelper.GetCredentials(m_SPCredentials);

                                        Site objSite = objClientContext.Site;
                                        Web objSPWeb = objSite.RootWeb;
                                        // The site, its root web and the root web's subwebs are
                                        // queued and fetched in a single ExecuteQuery round trip.
                                        // If the credentials or the site URL are wrong, the
                                        // exception leaves through the finally blocks to the
                                        // group's catch, which records every file of the group as
                                        // failed.
                                        objClientContext.Load(objSite);

                                        ///Load Web 
                                        objClientContext.Load(objSPWeb);


                                        ///Load all subwebs in one shot
                                        WebCollection objSPWebCollection = objSPWeb.Webs;
                                        objClientContext.Load(objSPWebCollection);

                                        objClientContext.ExecuteQuery();

                                        #endregion "Sysazo Changes for obtaining the client context"

                                        WriteErrorLog("ODReclassification", "Client context successfully created");
                                        // Records that share an AbsolutePath are handled once,
                                        // using the first record's web, list, ID and name.
                                        IEnumerable<IGrouping<string, ODDeclassification>> sortedResult2 = listReclassify.ToList().GroupBy(x => x.AbsolutePath);

                                        // One classifier serves every file of this site and is
                                        // disposed in the finally that follows the file loop.
                                        OneDriveClassification objSPClassification = new OneDriveClassification();
                                        try
                                        {
                                            // siteTags is declared per site but reassigned from
                                            // each ClassifyListItemMain result, so a later file
                                            // never sees an earlier file's tags.
                                            List<string> siteTags = new List<string>();
                                            foreach (IGrouping<string, ODDeclassification> currentGroup2 in sortedResult2)
                                            {
                                                string webURL = currentGroup2.ElementAt(0).WebURL;
                                                string listName = currentGroup2.ElementAt(0).ListName;
                                                int listItemID = currentGroup2.ElementAt(0).ListItemId;
                                                string absolutePath = currentGroup2.ElementAt(0).AbsolutePath;
                                                string listItemName = currentGroup2.ElementAt(0).ListItemName;
                                                WriteErrorLog("ODReclassification", "Processing list item: " + listItemName);


                                                #region get listitem
                                                try
                                                {
                                                    // The web, its lists and the named list are each
                                                    // fetched with their own ExecuteQuery; a failure in
                                                    // any of them, such as an unknown web URL or list
                                                    // title, goes to the per-file catch at the end of
                                                    // this loop body.
                                                    Web objWeb = objSite.OpenWeb(webURL);
                                                    objClientContext.Load(objWeb);
                                                    objClientContext.ExecuteQuery();
                                                    string webServerRelativeUrl = objWeb.ServerRelativeUrl;

                                                    ///Load list
                                                    ListCollection objSPLists = objWeb.Lists;
                                                    // The lists collection is loaded in its own round
                                                    // trip before the named list is requested by title.
                                                    objClientContext.Load(objSPLists);
                                                    objClientContext.ExecuteQuery();

                                                    List objSPList = objWeb.Lists.GetByTitle(listName);
                                                    objClientContext.Load(objSPList);
                                                    objClientContext.ExecuteQuery();

                                                    ListItem objSPListItem = null;

                                                    // The first lookup uses the stored ListItemId. Only
                                                    // an error containing "Item does not exist" triggers
                                                    // the fallback below; any other error is swallowed
                                                    // here, and objSPListItem still holds the object
                                                    // from GetItemById, so the item is requested again
                                                    // the next time it is loaded.
                                                    try
                                                    {
                                                        ///Load list item By ID
                                                        objSPListItem = objSPList.GetItemById(listItemID);
                                                        objClientContext.Load(objSPListItem);
                                                        objClientContext.ExecuteQuery();
                                                    }
                                                    catch (Exception error)
                                                    {
                                                        // When the ID no longer exists, the stored path is
                                                        // checked first: if the file itself is gone, the
                                                        // database row is deleted and the error recorded.
                                                        // Otherwise the list is searched by file name in the
                                                        // stored folder, which finds a file of the same name
                                                        // that now has a different ID.
                                                        if (error.Message.Contains("Item does not exist"))
                                                        {
                                                            // Get OneDrive From URL
                                                            // Get Server relative from URL
                                                            // Check item exists or not
                                                            // If item does not exists get item by caml 

                                                            string ServerRelativePath = "";
                                                            try
                                                            {
                                                                using (OneDriveClassification objODClassification = new OneDriveClassification())
                                                                {
                                                                    // GetExactSite's result is removed from absolutePath
                                                                    // with Replace to leave the server-relative URL used
                                                                    // below; if that call throws with a message not
                                                                    // containing "not found", ServerRelativePath stays
                                                                    // empty and the search runs without a folder.
                                                                    string ExactSite = objODClassification.GetExactSite(absolutePath);

                                                                    ServerRelativePath = absolutePath.Replace(ExactSite, "");

                                                                    // Get file by server relative path
                                                                    objClientContext.Web.GetFileByServerRelativeUrl(ServerRelativePath);
                                                                    // ExecuteQuery sits inside this try so that an error
                                                                    // whose message contains "not found" is taken to
                                                                    // mean the file is gone; any other error falls
                                                                    // through to the name search.
                                                                    objClientContext.ExecuteQuery();
                                                                }
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                if (ex.Message.Contains("not found"))
                                                                {
                                                                    string sql_del = @"DELETE FROM [tblOneDriveSensitiveData]
                                                                WHERE AbsolutePath = @AbsolutePath";
                                                                    ExecuteCommand(sql_del, new SqlParameter("@AbsolutePath", absolutePath));

                                                                    WriteErrorLog("ODReclassification", "List Item does not exist with the same name or id");
                                                                    logError(nProfileId, CentralAdminURL, "RCOD", absolutePath, listItemName, listItemID, siteURL, webURL, listName, "", "", "Could not reclassify: Object could not be found", "Low");
                                                                    // continue skips the rest of this file and moves on
                                                                    // to the next AbsolutePath group; the row has
                                                                    // already been deleted and the error recorded with
                                                                    // Low criticality.
                                                                    continue;
                                                                }
                                                            }

                                                            // Removing the file name from the server-relative
                                                            // URL leaves its folder, for example
                                                            // "/personal/u/Documents/a.docx" becomes
                                                            // "/personal/u/Documents/".
                                                            ServerRelativePath = ServerRelativePath.Replace(listItemName, "");

                                                            CamlQuery camlQuery = new CamlQuery();

                                                            // With an empty folder URL the CAML query is left
                                                            // without FolderServerRelativeUrl and runs against
                                                            // the list with no folder restriction set.
                                                            if (ServerRelativePath != "")
                                                            {
                                                                camlQuery.FolderServerRelativeUrl = ServerRelativePath;
                                                            }

                                                            // Matches FileLeafRef, the item's file name,
                                                            // exactly; SecurityElement.Escape turns characters
                                                            // such as & and < into XML entities so a file name
                                                            // cannot break the view XML. No Scope attribute is
                                                            // set on the View, so subfolders are not searched.
                                                            string viewCaml = @"<View><Query><Where><Eq><FieldRef Name='FileLeafRef' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(listItemName) + "</Value></Eq></Where></Query></View>";
                                                            camlQuery.ViewXml = viewCaml;
                                                            ListItemCollection items = objSPList.GetItems(camlQuery);

                                                            // Load and ExecuteQuery run the query; an error
                                                            // here, for example a folder URL that does not
                                                            // resolve, goes to the per-file catch.
                                                            objClientContext.Load(items);
                                                            objClientContext.ExecuteQuery();

                                                            if (items.Count > 0)
                                                            {
                                                                // Only the first match is used as the working item.
                                                                objSPListItem = items.First();
                                                            }
                                                            else
                                                            {
                                                                // No file of that name in that folder either: the
                                                                // scan's database row is removed and the file is
                                                                // recorded as not found.
                                                                string sql_del = @"DELETE FROM [tblOneDriveSensitiveData]
                                                                WHERE AbsolutePath = @AbsolutePath";
                                                                ExecuteCommand(sql_del, new SqlParameter("@AbsolutePath", absolutePath));

                                                                WriteErrorLog("ODReclassification", "List Item does not exist with the same name or id");
                                                                logError(nProfileId, CentralAdminURL, "RCOD", absolutePath, listItemName, listItemID, siteURL, webURL, listName, "", "", "Could not reclassify: Object could not be found", "Low");
                                                                continue;
                                                            }
                                                        }
                                                    }
                                                    #endregion get listitem

                                                    #region properties

                                                    // The list's fields are loaded so the classifier
                                                    // receives the internal names of every field whose
                                                    // display name is not in the exclusion list below.
                                                    FieldCollection objSPFields = objSPList.Fields;
                                                    List<string> predefinedFields = new List<string>();

                                                    objClientContext.Load(objSPFields);
                                                    objClientContext.ExecuteQuery();

                                                    // Titles are matched through List.Contains, which is
                                                    // exact and case-sensitive, so a display name
                                                    // spelled or cased differently, for example in
                                                    // another language, is not excluded.
                                                    List<string> systemtags = new List<string>();
                                                    systemtags.Add("Description");
                                                    systemtags.Add("Check in Comment");
                                                    systemtags.Add("Location");
                                                    systemtags.Add("Company");
                                                    systemtags.Add("Business Phone");
                                                    systemtags.Add("Home Phone");
                                                    systemtags.Add("Email Address");
                                                    systemtags.Add("Address");
                                                    systemtags.Add("City");
                                                    systemtags.Add("Country/Region");
                                                    systemtags.Add("Fax Number");
                                                    systemtags.Add("Job Title");
                                                    systemtags.Add("Mobile Number");
                                                    systemtags.Add("Notes");
                                                    systemtags.Add("State/Province");
                                                    systemtags.Add("Web Page");
                                                    systemtags.Add("ZIP/Postal Code");
                                                    systemtags.Add("Body");
                                                    systemtags.Add("Owner Email");
                                                    systemtags.Add("Category");
                                                    systemtags.Add("Issue Status");
                                                    systemtags.Add("Priority");
                                                    systemtags.Add("Comments");
                                                    systemtags.Add("ErrorsAndWarnings");
                                                    systemtags.Add("StatusMessage");
                                                    systemtags.Add("URL");
                                                    systemtags.Add("Explanation");
                                                    systemtags.Add("Remedy");
                                                    systemtags.Add("Rule Settings");
                                                    systemtags.Add("Severity");
                                                    systemtags.Add("Type your question here…");
                                                    systemtags.Add("Wiki Content");
                                                    systemtags.Add("Keywords");
                                                    systemtags.Add("Report Description");

                                                    foreach (Field obj in objSPFields)
                                                    {
                                                        // The exclusions are display names, so they are
                                                        // compared against the field's Title.
                                                        if (!systemtags.Contains(obj.Title))
                                                        {
                                                            // The classifier receives internal names, while the
                                                            // exclusion test uses display titles.
                                                            predefinedFields.Add(obj.InternalName);
                                                        }
                                                    }
                                                    #endregion properties

                                                    if (objSPListItem != null)
                                                    {
                                                        // Loading again makes FieldValues available
                                                        // whichever route produced the item, since the name
                                                        // search only loaded the collection.
                                                        objClientContext.Load(objSPListItem);
                                                        objClientContext.ExecuteQuery();

                                                        #region Check if the list item has been moved or renamed
                                                        // FileRef is the item's current server-relative URL;
                                                        // prefixed with the exact site, it equals the stored
                                                        // absolutePath when the file has neither moved nor
                                                        // been renamed.
                                                        string targetFileRef = objSPListItem.FieldValues["FileRef"].ToString();
                                                        string extactSite = objSPClassification.GetExactSite(absolutePath);
                                                        string fullAbsoluteURL = extactSite + targetFileRef;


                                                        // When the live URL contains "_." and the stored one
                                                        // does not, the file name in the live URL is
                                                        // replaced by the item's Title before comparing; for
                                                        // example a leaf name "a_.txt" with Title "a.txt"
                                                        // compares as ".../a.txt". A null Title makes
                                                        // ToString throw, which ends this file in the
                                                        // per-file catch.
                                                        if (fullAbsoluteURL.Contains("_.") && !absolutePath.Contains("_."))
                                                        {
                                                            string targetFileLeafRef = objSPListItem.FieldValues["FileLeafRef"].ToString();
                                                            string targetTitle = objSPListItem.FieldValues["Title"].ToString();
                                                            fullAbsoluteURL = fullAbsoluteURL.Replace(targetFileLeafRef, targetTitle);
                                                        }

                                                        // A mismatch triggers the same path check and name
                                                        // search used when the ID is missing, so the item is
                                                        // kept only if a file with the stored name still
                                                        // exists in the stored folder.
                                                        if (fullAbsoluteURL != absolutePath)
                                                        {
                                                            WriteErrorLog("ODReclassification", "List Item moved or renamed");

                                                            string ServerRelativePath = "";
                                                            try
                                                            {
                                                                using (OneDriveClassification objODClassification = new OneDriveClassification())
                                                                {
                                                                    string ExactSite = objODClassification.GetExactSite(absolutePath);

                                                                    ServerRelativePath = absolutePath.Replace(ExactSite, "");

                                                                    // Get file by server relative path
                                                                    objClientContext.Web.GetFileByServerRelativeUrl(ServerRelativePath);
                                                                    objClientContext.ExecuteQuery();
                                                                }
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                if (ex.Message.Contains("not found"))
                                                                {
                                                                    string sql_del = @"DELETE FROM [tblOneDriveSensitiveData]
                                                                WHERE AbsolutePath = @AbsolutePath";
                                                                    ExecuteCommand(sql_del, new SqlParameter("@AbsolutePath", absolutePath));

                                                                    WriteErrorLog("ODReclassification", "List Item does not exist with the same name or id");
                                                                    logError(nProfileId, CentralAdminURL, "RCOD", absolutePath, listItemName, listItemID, siteURL, webURL, listName, "", "", "Could not reclassify: Object could not be found", "Low");
                                                                    continue;
                                                                }
                                                            }

                                                            ServerRelativePath = ServerRelativePath.Replace(listItemName, "");

                                                            CamlQuery camlQuery = new CamlQuery();

                                                            if (ServerRelativePath != "")
                                                            {
                                                                camlQuery.FolderServerRelativeUrl = ServerRelativePath;
                                                            }

                                                            string viewCaml = @"<View><Query><Where><Eq><FieldRef Name='FileLeafRef' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(listItemName) + "</Value></Eq></Where></Query></View>";
                                                            camlQuery.ViewXml = viewCaml;
                                                            ListItemCollection items = objSPList.GetItems(camlQuery);

                                                            objClientContext.Load(items);
                                                            objClientContext.ExecuteQuery();

                                                            if (items.Count > 0)
                                                            {
                                                                objSPListItem = items.First();
                                                            }
                                                            else
                                                            {
                                                                //No item found with same name                                            
                                                                string sql_del = @"DELETE FROM [tblOneDriveSensitiveData]
                                                                WHERE AbsolutePath = @AbsolutePath";
                                                                ExecuteCommand(sql_del, new SqlParameter("@AbsolutePath", absolutePath));

                                                                // This branch records the failure only in the error
                                                                // table, not in the text log, before moving on.
                                                                logError(nProfileId, CentralAdminURL, "RCOD", absolutePath, listItemName, listItemID, siteURL, webURL, listName, "", "", "Could not reclassify: Object could not be found", "Low");
                                                                continue;
                                                            }
                                                        }
                                                        #endregion

                                                        #region Check if a file with a different name has been renamed to the same name as the item being reclassified with a different extension
                                                        // Checks that the item found still carries the name
                                                        // the scan recorded. When the text after the last
                                                        // dot is a number, such as the 001 in "scan.001",
                                                        // the Title is used as the name instead, falling
                                                        // back to FileLeafRef if Title is null or empty. A
                                                        // name without a dot is compared whole, since
                                                        // LastIndexOf returns -1 and the substring then
                                                        // starts at 0.
                                                        string targetObjectName = objSPListItem.FieldValues["FileLeafRef"].ToString();
                                                        string targetFileExtenstion = targetObjectName.Substring(targetObjectName.LastIndexOf('.') + 1);
                                                        int numericExtension;
                                                        if (int.TryParse(targetFileExtenstion, out numericExtension))
                                                        {
                                                            try
                                                            {
                                                                targetObjectName = objSPListItem.FieldValues["Title"].ToString();
                                                            }
                                                            catch (Exception)
                                                            {
                                                                targetObjectName = objSPListItem.FieldValues["FileLeafRef"].ToString();
                                                            }

                                                            if (targetObjectName == "")
                                                            {
                                                                targetObjectName = objSPListItem.FieldValues["FileLeafRef"].ToString();
                                                            }
                                                        }

                                                        WriteErrorLog("ODReclassification", "Target List Item aquired :" + targetObjectName);
                                                        // The comparison ignores case; a different name
                                                        // means the ID or path now belongs to another file,
                                                        // so the old row is removed and the file is reported
                                                        // as not found. On a match, the live spelling
                                                        // replaces the stored one.
                                                        if (targetObjectName.ToLower() != listItemName.ToLower())
                                                        {
                                                            string sql_del1 = @"DELETE FROM [tblOneDriveSensitiveData]
                                                                WHERE AbsolutePath = @AbsolutePath";
                                                            ExecuteCommand(sql_del1, new SqlParameter("@AbsolutePath", absolutePath));

                                                            logError(nProfileId, CentralAdminURL, "RCOD", absolutePath, listItemName, listItemID, siteURL, webURL, listName, "", "", "Could not reclassify: Object could not be found", "Low");

                                                            continue;
                                                        }
                                                        else
                                                        {
                                                            listItemName = targetObjectName;
                                                        }

                                                        #endregion

                                                        #region Reclassification while ListItem is Found

                                                        // These status variables are declared inside the
                                                        // loop body, so each file starts with empty status
                                                        // text and a skipped file discards whatever it had.
                                                        string classificationStatus = string.Empty;
                                                        string errorStatus = string.Empty;
                                                        string tagText = string.Empty;
                                                        string complianceTag = string.Empty;
                                                        Microsoft.SharePoint.Client.File objSPDDCFile = null;
                                                        string filePath = string.Empty;
                                                        string siteCollURL = string.Empty;
                                                        // bIsSharepoint is true only for the exact component
                                                        // text "OneDrive for Business", and the flag is
                                                        // passed to both the classifier and the tagger.
                                                        bool bIsSharepoint = true;
                                                        if (ObjProfile.Dataset.Component == "OneDrive for Business")
                                                            bIsSharepoint = true;
                                                        else
                                                            bIsSharepoint = false;
                                                        // Most of these locals are passed by reference to
                                                        // ClassifyListItemMain and then read by the tagging
                                                        // and reporting code below.
                                                        bool isSharedByInfo = true;
                                                        ModifyDetails modifyInfo = new ModifyDetails();
                                                        string metaModifiedTime = string.Empty;
                                                        bool bIsModifiedTimeVerified = true;

                                                        #region Include and Exclude Filter


                                                        #region Exclusive Include and Exclude
                                                        // A mask counts as a wildcard mask when one of these
                                                        // characters appears at index 1 or later; the search
                                                        // starts at index 1, so the leading * of "*.pdf"
                                                        // alone does not count. Example: "*.doc?" has ? at
                                                        // index 5 and is a wildcard mask, while "*.pdf" is
                                                        // not.
                                                        string WildCardString = "&?[]!-#*%";

                                                        List<string> WildCardFileTypes = new List<string>();
                                                        List<string> NormalFileTypes = new List<string>();

                                                        if (ObjProfile.FileMask.Mode == "Include Selected")
                                                        {
                                                            // Every mask, wildcard or not, is normalised to a
                                                            // dotted extension: "*.pdf" and ".pdf" both become
                                                            // ".pdf", and "pdf" becomes ".pdf". Except returns a
                                                            // set difference, so it also drops duplicate
                                                            // entries.
                                                            WildCardFileTypes = ObjProfile.FileMask.Masks.FileTypes.FindAll(x => (x.IndexOfAny(WildCardString.ToCharArray(), 1) != -1));
                                                            foreach (var item in ObjProfile.FileMask.Masks.FileTypes)
                                                            {
                                                                if (item.StartsWith("*."))
                                                                {
                                                                    // TrimStart removes every leading star, so "**.pdf"
                                                                    // also becomes ".pdf".
                                                                    NormalFileTypes.Add(item.TrimStart('*'));
                                                                }
                                                                else if (item.StartsWith("."))
                                                                {
                                                                    NormalFileTypes.Add(item);
                                                                }
                                                                else
                                                                {
                                                                    NormalFileTypes.Add("." + item);
                                                                }
                                                            }
                                                            NormalFileTypes = NormalFileTypes.Except(WildCardFileTypes).ToList();
                                                        }
                                                        else if (ObjProfile.FileMask.Mode == "Exclude Selected")
                                                        {
                                                            // The exclude mode builds the same two lists in the
                                                            // same way; only the test applied to them further
                                                            // down differs.
                                                            WildCardFileTypes = ObjProfile.FileMask.Masks.FileTypes.FindAll(x => (x.IndexOfAny(WildCardString.ToCharArray(), 1) != -1));
                                                            foreach (var item in ObjProfile.FileMask.Masks.FileTypes)
                                                            {
                                                                if (item.StartsWith("*."))
                                                                {
                                                                    NormalFileTypes.Add(item.TrimStart('*'));
                                                                }
                                                                else if (item.StartsWith("."))
                                                                {
                                                                    NormalFileTypes.Add(item);
                                                                }
                                                                else
                                                                {
                                                                    NormalFileTypes.Add("." + item);
                                                                }
                                                            }
                                                            NormalFileTypes = NormalFileTypes.Except(WildCardFileTypes).ToList();
                                                        }

                                                        #endregion Exclusive Include and Exclude
                                                        ////Support Image Files
                                                        List<string> imgExtension = new List<string>();

                                                        // These extensions are consulted only when OCR is
                                                        // disabled in the file mask; a file with one of them
                                                        // is then skipped whatever the include or exclude
                                                        // mode allows.
                                                        imgExtension.Add(".png");
                                                        imgExtension.Add(".jpg");
                                                        imgExtension.Add(".bmp");
                                                        imgExtension.Add(".tif");
                                                        imgExtension.Add(".gif");
                                                        imgExtension.Add(".ico");
                                                        imgExtension.Add(".tga");
                                                        imgExtension.Add(".pcx");
                                                        imgExtension.Add(".wbmp");
                                                        imgExtension.Add(".wmf");
                                                        imgExtension.Add(".jp2");
                                                        imgExtension.Add(".jpc");
                                                        imgExtension.Add(".pgx");
                                                        imgExtension.Add(".pnm");
                                                        imgExtension.Add(".ras");
                                                        imgExtension.Add(".mng");
                                                        imgExtension.Add(".ska");
                                                        imgExtension.Add(".raw");
                                                        imgExtension.Add(".psd");
                                                        imgExtension.Add(".tiff");
                                                        imgExtension.Add(".jpeg");
                                                        imgExtension.Add(".pcx");
                                                        imgExtension.Add(".ska");
                                                        imgExtension.Add(".emf");

                                                        // filter Inlcude/Exclude objects based on filemask
                                                        string absPath = objSPListItem.FieldValues["FileRef"].ToString();

                                                        // The extension is taken from FileRef, the live URL,
                                                        // not from the stored path, so a file whose
                                                        // extension changed is judged by its new one.
                                                        if (!string.IsNullOrEmpty(absPath))
                                                        {
                                                            // fileExtension keeps the dot and is lower-cased,
                                                            // for example ".docx"; a FileRef with no dot makes
                                                            // Substring(-1) throw, and the file ends in the
                                                            // per-file catch.
                                                            string fileExtension = absPath.Substring(absPath.LastIndexOf('.')).ToLower();
                                                            var targetContentType = absPath.Substring(absPath.LastIndexOf('.') + 1).ToLower();
                                                            Int32 numericFileType;
                                                            // A purely numeric extension, such as "001",
                                                            // bypasses the include and exclude test entirely;
                                                            // only the OCR image check below still applies.
                                                            if (!Int32.TryParse(targetContentType, out numericFileType))
                                                            {
                                                                // Skipped items keep their existing database row.
                                                                // Only items that are classified with no tags have
                                                                // their row removed. A wildcard mask matches the end
                                                                // of the path: "*.doc?" and "doc?" both match "a.docx".
                                                                bool bWildCardMatch = WildCardFileTypes.Exists(x => LikeOperator.LikeString(absPath, "*" + x.TrimStart('*'), CompareMethod.Text));
                                                                // In include mode a file is skipped unless its
                                                                // extension equals a normalised mask, ignoring case,
                                                                // or a wildcard mask matches; in exclude mode it is
                                                                // skipped when either one matches. continue leaves
                                                                // the file untagged and writes no error record.
                                                                if (ObjProfile.FileMask.Mode == "Include Selected" && NormalFileTypes.FindIndex(x => x.Equals(fileExtension, StringComparison.OrdinalIgnoreCase)) == -1 && !bWildCardMatch)
                                                                {
                                                                    continue;
                                                                }
                                                                else if (ObjProfile.FileMask.Mode == "Exclude Selected" && (NormalFileTypes.FindIndex(x => x.Equals(fileExtension, StringComparison.OrdinalIgnoreCase)) != -1 || bWildCardMatch))
                                                                {
                                                                    continue;
                                                                }
                                                            }

                                                            // With OCR disabled, image files are skipped after
                                                            // the mask test, so an image allowed by an include
                                                            // mask is still not classified.
                                                            if (ObjProfile.FileMask.OCREnabled == 0)
                                                            {
                                                                // The image list is compared ignoring case, although
                                                                // fileExtension is already lower-cased.
                                                                if (imgExtension.FindIndex(x => x.Equals(fileExtension, StringComparison.OrdinalIgnoreCase)) != -1)
                                                                {
                                                                    continue;
                                                                }
                                                            }

                                                        }



                                                        #endregion Include and Exclude Filter

                                                        #region "Classify list item"

                                                        // Both lists are filled through ref by
                                                        // ClassifyListItemMain: complianceTags feeds the
                                                        // compliance tag and tagsForDB the tag text stored
                                                        // with the success record.
                                                        var complianceTags = new List<string>();
                                                        var tagsForDB = new List<string>();

                                                        // ClassifyListItemMain returns the tags found for
                                                        // this item and, through its ref arguments, sets the
                                                        // status strings, file object, path, site-relative
                                                        // URL, modified time and modifier details used
                                                        // below; objDD is shared by every call for this
                                                        // site.
                                                        siteTags = objSPClassification.ClassifyListItemMain(predefinedFields, bIsSharepoint, ObjProfile, ref objDD, objClientContext, objSPList, objSPListItem, objWeb,
                                                                siteURL, isSharedByInfo, ref classificationStatus, ref errorStatus, ref objSPDDCFile, ref targetObjectName, ref filePath, ref siteCollURL,
                                                                ref metaModifiedTime, ref modifyInfo, ref bIsModifiedTimeVerified, ref complianceTags, ref tagsForDB);
                                                        WriteErrorLog("ODReclassification", "tag created");

                                                        // Clearing the list affects only this file; the next
                                                        // file rebuilds it from its own list's fields.
                                                        predefinedFields.Clear();

                                                        // No tags means the file no longer qualifies, so its
                                                        // row is deleted; with tags, the tag strings are
                                                        // built and written to the item.
                                                        if (siteTags.Count != 0)
                                                        {
                                                            using (Tagging objTagging = new Tagging())
                                                            {
                                                                // GetTagString is called with false for the text
                                                                // written to the item and with true for the text
                                                                // stored in the database, each from its own list.
                                                                tagText = objTagging.GetTagString(siteTags, false);
                                                                complianceTag = objTagging.GetComplianceTag(complianceTags);
                                                                string tagTextForDB = objTagging.GetTagString(tagsForDB, true);
                                                                // Tags are written only when both the tag text and
                                                                // the compliance tag are non-empty; otherwise
                                                                // nothing is written, no success record is made, and
                                                                // the row is left as it is without an error record.
                                                                if (!string.IsNullOrEmpty(tagText) && !string.IsNullOrEmpty(complianceTag))
                                                                {
                                                                    // TagObject writes the tags to the item; a false
                                                                    // result is recorded as an access failure, and
                                                                    // continue skips the status-file writes below,
                                                                    // discarding this file's status text.
                                                                    if (objTagging.TagObject(bIsSharepoint, ObjProfile, objClientContext, objSPList, objSPListItem, targetObjectName, filePath, objWeb, siteURL, tagText, metaModifiedTime,
                                                                        modifyInfo, isSharedByInfo, complianceTag))
                                                                    {
                                                                        SuccessDataTable objDataTable = new SuccessDataTable();

                                                                        string fullPath = string.Empty;

                                                                        // The success record's path is the exact site of the
                                                                        // site URL plus the site-relative URL from the
                                                                        // classifier, with its last segment replaced by the
                                                                        // current name. Example: a prefix followed by
                                                                        // "/Documents/old.docx" with name "new.docx" is cut
                                                                        // after the last slash and becomes the prefix
                                                                        // followed by "/Documents/new.docx".
                                                                        fullPath = objSPClassification.GetExactSite(siteURL);
                                                                        fullPath += siteCollURL;

                                                                        if (targetObjectName != "" && fullPath.LastIndexOf('/') != -1)
                                                                        {
                                                                            fullPath = fullPath.Substring(0, fullPath.LastIndexOf('/') + 1);
                                                                            fullPath += targetObjectName;
                                                                        }

                                                                        // Sharefolders cannot be empty here, because this
                                                                        // site was processed only after one of its
                                                                        // Sharefolders matched, so index 0 is in range.
                                                                        objDataTable.CentralAdminURL = ObjProfile.Dataset.Sharefolders[0].Server;
                                                                        objDataTable.DataOwner = "NA";
                                                                        // DataOwner and Confidence take these fixed values
                                                                        // for every reclassified file.
                                                                        objDataTable.Confidence = "Low";
                                                                        objDataTable.ProfileId = ObjProfile.ProfileID;
                                                                        objDataTable.LastModifiedTime = metaModifiedTime;
                                                                        objDataTable.AbsolutePath = fullPath;
                                                                        objDataTable.ListItemName = targetObjectName;
                                                                        // ListItemId is the live item's ID, which differs
                                                                        // from the stored one when the item was found by
                                                                        // name.
                                                                        objDataTable.ListItemId = objSPListItem.Id;
                                                                        objDataTable.UserAccountURL = siteURL;
                                                                        // WebURL is stored server-relative, taken from the
                                                                        // loaded web.
                                                                        objDataTable.WebURL = objWeb.ServerRelativeUrl;
                                                                        objDataTable.ListName = objSPList.Title;

                                                                        DateTime currentDateTime = DateTime.Now;

                                                                        // Same "yyyy-MM-dd HH:mm:ss" text as the error rows
                                                                        // use.
                                                                        string currentTime = currentDateTime.ToString("yyyy") + "-" + currentDateTime.ToString("MM") + "-" + currentDateTime.ToString("dd") + " " + currentDateTime.ToString("HH") + ":" + currentDateTime.ToString("mm") + ":" + currentDateTime.ToString("ss");
                                                                        objDataTable.LastClassifyTime = currentTime;  // Added currenttime for classification

                                                                        objDataTable.ObjectType = "File";

                                                                        // The success record and its database tag text go to
                                                                        // SuccessReportTempfuntionForDB, which receives
                                                                        // classificationStatus by reference; whatever it
                                                                        // leaves there is written out below.
                                                                        objSPClassification.SuccessReportTempfuntionForDB(objDataTable, tagTextForDB, ref classificationStatus);

                                                                        WriteErrorLog("ODReclassification", "Reclassification data saved in local folder");
                                                                    }
                                                                    else
                                                                    {
                                                                        logError(nProfileId, CentralAdminURL, "RCOD", absolutePath, listItemName, listItemID, siteURL, webURL, listName, "", "", "Could not reclassify: Object could not be accessed", "Low");
                                                                        continue;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            ////File not qualifies the input Dataset and Filemask, so we must remove the that entry from Database, if it was existed before. 
                                                            string sql_del = @"DELETE FROM [tblOneDriveSensitiveData]
                                                                WHERE AbsolutePath = @AbsolutePath";
                                                            ExecuteCommand(sql_del, new SqlParameter("@AbsolutePath", absolutePath));
                                                        }

                                                        // Status text is flushed after every file: the
                                                        // success text goes to the file writer with the
                                                        // profile name and ".tmp", the failure text with
                                                        // ".txt", and these are the extensions the move step
                                                        // filters on.
                                                        if (!string.IsNullOrEmpty(classificationStatus))
                                                        {
                                                            OneDriveDbManager.LoadOneDriveSuccessDataIntoFile(classificationStatus, ObjProfile.Name, ".tmp");
                                                            classificationStatus = string.Empty;
                                                            WriteErrorLog("ODReclassification", "Success records processed");
                                                        }


                                                        if (!string.IsNullOrEmpty(errorStatus))
                                                        {
                                                            OneDriveDbManager.LoadOneDriveFailedDataIntoFile(errorStatus, ObjProfile.Name, ".txt");
                                                            errorStatus = string.Empty;
                                                            WriteErrorLog("ODReclassification", "Failed records processed");
                                                        }

                                                        #endregion "Classify list item"

                                                        #endregion Reclassification while ListItem is Found
                                                    }
                                                    else
                                                    {
                                                        logError(nProfileId, CentralAdminURL, "RCOD", absolutePath, listItemName, listItemID, siteURL, webURL, listName, "", "", "Could not reclassify: Cannot retrieve list item", "Low");
                                                    }
                                                }
                                                catch (Exception error)
                                                {
                                                    // Any other exception for this file lands here. The
                                                    // row is deleted only when the message contains
                                                    // "Item does not exist", but the error record always
                                                    // says the object could not be found, whatever the
                                                    // cause; the loop then continues with the next file.
                                                    WriteErrorLog("ODReclassification", "Error " + error.Message.ToString());

                                                    if (error.Message.Contains("Item does not exist"))
                                                    {
                                                        string sql_del = @"DELETE FROM [tblOneDriveSensitiveData]
                                                                WHERE AbsolutePath = @AbsolutePath";
                                                        ExecuteCommand(sql_del, new SqlParameter("@AbsolutePath", absolutePath));
                                                    }

                                                    logError(nProfileId, CentralAdminURL, "RCOD", absolutePath, listItemName, listItemID, siteURL, webURL, listName, "", "", "Could not reclassify: Object could not be found", "Low");
                                                }
                                            }

                                            #region Move Files/Load Data into Central database
                                            try
                                            {
                                                //Start caching data and status in (logs/Status) directories
                                                string tempSucessFilePath = directoryName + @"\DDCModule\OneDrCache\TempFileServer\" + m_ObjProfile.Name + @"\Success";
                                                string SucessFilePath = directoryName + @"\DDCModule\OneDrCache\" + m_ObjProfile.Name + @"\Success";

                                                string tempFailedFilePath = directoryName + @"\DDCModule\OneDrCache\TempFileServer\" + m_ObjProfile.Name + @"\Failed";
                                                string FailedFilePath = directoryName + @"\DDCModule\OneDrCache\" + m_ObjProfile.Name + @"\Failed";

                                                //Create a directory if not exists
                                                if (!Directory.Exists(tempSucessFilePath))
                                                {
                                                    // Directory.CreateDirectory also creates every
                                                    // missing parent, so the whole TempFileServer chain
                                                    // appears on first use.
                                                    Directory.CreateDirectory(tempSucessFilePath + @"\");
                                                }

                                                //Create a directory if not exists
                                                if (!Directory.Exists(tempFailedFilePath))
                                                {
                                                    Directory.CreateDirectory(tempFailedFilePath + @"\");
                                                }

                                                // Only .tmp files are taken from Success; files with
                                                // other extensions stay where they are.
                                                if (Directory.Exists(SucessFilePath))
                                                {
                                                    DirectoryInfo objDInfo = new DirectoryInfo(SucessFilePath);
                                                    FileInfo[] files = objDInfo.GetFiles("*.tmp");
                                                    // Files are moved in order of creation, compared by
                                                    // day of the year and then by time of day; a file
                                                    // created on day 40 at 11:00 moves after one from
                                                    // day 39 and before one from day 40 at 12:00.
                                                    List<FileInfo> filesSorted = files.OrderBy((file) => file.CreationTime.DayOfYear).ThenBy((file) => file.CreationTime.TimeOfDay).ToList();
                                                    // File.Move throws if a file of the same name
                                                    // already exists in the target; the empty catch then
                                                    // ends the whole move, leaving that file and the
                                                    // later ones where they are.
                                                    foreach (var file in filesSorted)
                                                    {
                                                        // now you have the file info, i.e. name, so you can do the following - NOTE: all operations are on the file system, not file contents!
                                                        File.Move(file.FullName, tempSucessFilePath + @"\" + file.Name);
                                                    }
                                                }

                                                if (Directory.Exists(FailedFilePath))
                                                {
                                                    DirectoryInfo objDInfo = new DirectoryInfo(FailedFilePath);
                                                    // Failed files are picked by the .txt extension used
                                                    // when flushing failure text.
                                                    FileInfo[] files = objDInfo.GetFiles("*.txt");
                                                    List<FileInfo> filesSorted = files.OrderBy((file) => file.CreationTime.DayOfYear).ThenBy((file) => file.CreationTime.TimeOfDay).ToList();
                                                    foreach (var file in filesSorted)
                                                    {
                                                        // now you have the file info, i.e. name, so you can do the following - NOTE: all operations are on the file system, not file contents!
                                                        File.Move(file.FullName, tempFailedFilePath + @"\" + file.Name);
                                                    }
                                                }
                                            }
                                            catch
                                            {
                                            }
                                            #endregion "Loading data into Central database"

                                        }
                                        finally
                                        {
                                            // The classifier is disposed first; the client context
                                            // and the engine follow in the enclosing finally.
                                            if (objSPClassification != null)
                                            {
                                                objSPClassification.Dispose();
                                            }

                                        }
                                    }
                                    finally
                                    {
                                        if (objClientContext != null)
                                        {
                                            objClientContext.Dispose();
                                        }
                                        // The engine is disposed only after the client context and
                                        // classifier are finished, also when a query throws.
                                        objDD.Dispose();
                                    }

                                }
                            }
                            else
                            {
                                // When the profile is missing or does not select this site, every
                                // distinct path in the group gets a "No matching profile found"
                                // error record, and nothing is contacted or deleted.
                                IEnumerable<IGrouping<string, ODDeclassification>> sortedResult2 = listReclassify.ToList().GroupBy(x => x.AbsolutePath);
                                WriteErrorLog("ODReclassification", "No profile found with the same id or with the same site collection selected");

                                foreach (IGrouping<string, ODDeclassification> currentGroup2 in sortedResult2)
                                {
                                    string webURL = currentGroup2.ElementAt(0).WebURL;
                                    string listName = currentGroup2.ElementAt(0).ListName;
                                    int listItemID = currentGroup2.ElementAt(0).ListItemId;
                                    string absolutePath = currentGroup2.ElementAt(0).AbsolutePath;
                                    string listItemName = currentGroup2.ElementAt(0).ListItemName;

                                    logError(nProfileId, CentralAdminURL, "RCOD", absolutePath, listItemName, listItemID, siteURL, webURL, listName, "", "", "Could not reclassify: No matching profile found", "Low");
                                }
                            }
                        }
                        catch (Exception error)
                        {
                            // Failures outside the per-file loop, such as credential or connection
                            // errors, land here and are recorded against every distinct path in
                            // the group; two message texts are reported as the site being
                            // unreachable, and any other message is stored as it is.
                            IEnumerable<IGrouping<string, ODDeclassification>> sortedResult2 = listReclassify.ToList().GroupBy(x => x.AbsolutePath);
                            foreach (IGrouping<string, ODDeclassification> currentGroup2 in sortedResult2)
                            {
                                string webURL = currentGroup2.ElementAt(0).WebURL;
                                string listName = currentGroup2.ElementAt(0).ListName;
                                int listItemID = currentGroup2.ElementAt(0).ListItemId;
                                string absolutePath = currentGroup2.ElementAt(0).AbsolutePath;
                                string listItemName = currentGroup2.ElementAt(0).ListItemName;

                                if (error.Message.Contains("Cannot contact site") || error.Message.Contains("The remote server returned an error"))
                                    logError(nProfileId, CentralAdminURL, "RCOD", absolutePath, listItemName, listItemID, siteURL, webURL, listName, "", "", "Could not reclassify: could not contact the specified site", "Low");
                                else
                                    logError(nProfileId, CentralAdminURL, "RCOD", absolutePath, listItemName, listItemID, siteURL, webURL, listName, "", "", "Could not reclassify: " + error.Message.ToString(), "Low");
                            }
                        }
                    }
                }
                #region Move Files/Load Data into Central database
                // The same move runs once more after all sites, using m_ObjProfile as left by the
                // last group; since every group uses the first record's profile, that is the same
                // profile.
                try
                {
                    //Start caching data and status in (logs/Status) directories
                    string tempSucessFilePath = directoryName + @"\DDCModule\OneDrCache\TempFileServer\" + m_ObjProfile.Name + @"\Success";
                    string SucessFilePath = directoryName + @"\DDCModule\OneDrCache\" + m_ObjProfile.Name + @"\Success";

                    string tempFailedFilePath = directoryName + @"\DDCModule\OneDrCache\TempFileServer\" + m_ObjProfile.Name + @"\Failed";
                    string FailedFilePath = directoryName + @"\DDCModule\OneDrCache\" + m_ObjProfile.Name + @"\Failed";

                    //Create a directory if not exists
                    if (!Directory.Exists(tempSucessFilePath))
                    {
                        Directory.CreateDirectory(tempSucessFilePath + @"\");
                    }

                    //Create a directory if not exists
                    if (!Directory.Exists(tempFailedFilePath))
                    {
                        Directory.CreateDirectory(tempFailedFilePath + @"\");
                    }

                    if (Directory.Exists(SucessFilePath))
                    {
                        DirectoryInfo objDInfo = new DirectoryInfo(SucessFilePath);
                        FileInfo[] files = objDInfo.GetFiles("*.tmp");
                        List<FileInfo> filesSorted = files.OrderBy((file) => file.CreationTime.DayOfYear).ThenBy((file) => file.CreationTime.TimeOfDay).ToList();
                        foreach (var file in filesSorted)
                        {
                            // now you have the file info, i.e. name, so you can do the following - NOTE: all operations are on the file system, not file contents!
                            File.Move(file.FullName, tempSucessFilePath + @"\" + file.Name);
                        }
                    }

                    if (Directory.Exists(FailedFilePath))
                    {
                        DirectoryInfo objDInfo = new DirectoryInfo(FailedFilePath);
                        FileInfo[] files = objDInfo.GetFiles("*.txt");
                        List<FileInfo> filesSorted = files.OrderBy((file) => file.CreationTime.DayOfYear).ThenBy((file) => file.CreationTime.TimeOfDay).ToList();
                        foreach (var file in filesSorted)
                        {
                            // now you have the file info, i.e. name, so you can do the following - NOTE: all operations are on the file system, not file contents!
                            File.Move(file.FullName, tempFailedFilePath + @"\" + file.Name);
                        }
                    }
                }
                catch
                {
                }
                #endregion "Loading data into Central database"
            }

            catch (Exception error)
            {
                // This catch writes to a log file whose name is spelled as written here, so its
                // messages do not appear in the ODReclassification log.
                WriteErrorLog("ODReclassificaiton", "Error " + error.Message.ToString());
            }
            WriteErrorLog("ODReclassification", "Function Exit");
            // A full garbage collection is forced once per call, after all contexts and engines
            // have been disposed.
            GC.Collect();

        }

        /// <summary>
        /// Removes the given pattern names from each file's tags and updates or deletes the file's
        /// database row. Records are grouped by site collection and all use the first record's
        /// ProfileId; if that profile does not select the site, every profile is searched and the
        /// first one that does is used instead. For each distinct AbsolutePath the item is resolved
        /// and name-checked as in ClassifySelectedOD, then the ContentType of every record for that
        /// path names a pattern to drop. LSTag1 and LSTag4 are rebuilt from the remaining patterns,
        /// LSTag3 is incremented, and no cache files are written or moved.
        /// </summary>
        public void DeClassifyOD(List<ODDeclassification> pODDeclassificationDetail, Lazy<List<Profile>> pProfileList)
        {
            try
            {
                WriteErrorLog("ODDeclassification", "Declassification function entered");

                if (pODDeclassificationDetail.Count > 0)
                {
                    WriteErrorLog("ODDeclassification", "Profile ID: " + pODDeclassificationDetail.FirstOrDefault().ProfileId + " and Object Count: " + pODDeclassificationDetail.Count.ToString());
                    // Grouping by SiteCollectionURL gives one profile match, one credential set
                    // and one ClientContext per site collection.
                    IEnumerable<IGrouping<string, ODDeclassification>> sortedResult = pODDeclassificationDetail.ToList().GroupBy(x => x.SiteCollectionURL);

                    foreach (IGrouping<string, ODDeclassification> currentGroup in sortedResult)
                    {
                        string siteURL = currentGroup.FirstOrDefault().SiteCollectionURL;
                        WriteErrorLog("ODDeclassification", "Site Collection URL: " + siteURL);
                        WriteErrorLog("ODDeclassification", "Objects under the above Site Collection: " + currentGroup.Count().ToString());

                        // As in reclassification, the profile ID and central admin URL come from
                        // the batch's first record, not the group's.
                        string profileID = pODDeclassificationDetail.FirstOrDefault().ProfileId;
                        string CentralAdminURL = pODDeclassificationDetail.FirstOrDefault().CentralAdminURL;
                        // int.Parse sits outside the group's try, so a non-numeric ID ends the
                        // whole call through the outer catch.
                        int nProfileId = int.Parse(profileID);
                        bool bIsSiteCollectionURL = false;

                        List<ODDeclassification> listReclassify = new List<ODDeclassification>();
                        for (int i = 0; i < currentGroup.Count(); i++)
                        {
                            ODDeclassification reclassifyObj = new ODDeclassification();
                            reclassifyObj.ContentType = currentGroup.ElementAt(i).ContentType;
                            reclassifyObj.ListItemId = currentGroup.ElementAt(i).ListItemId;
                            reclassifyObj.ListName = currentGroup.ElementAt(i).ListName;
                            reclassifyObj.ProfileId = currentGroup.ElementAt(i).ProfileId;
                            reclassifyObj.SiteCollectionURL = currentGroup.ElementAt(i).SiteCollectionURL;
                            reclassifyObj.WebURL = currentGroup.ElementAt(i).WebURL;
                            reclassifyObj.AbsolutePath = currentGroup.ElementAt(i).AbsolutePath;
                            reclassifyObj.CentralAdminURL = currentGroup.ElementAt(i).CentralAdminURL;
                            reclassifyObj.ObjectName = currentGroup.ElementAt(i).ObjectName;
                            reclassifyObj.ObjectType = currentGroup.ElementAt(i).ObjectType;
                            reclassifyObj.ListItemName = currentGroup.ElementAt(i).ListItemName;
                            listReclassify.Add(reclassifyObj);
                        }

                        try
                        {
                            IEnumerable<Profile> lstProfile = pProfileList.Value.AsEnumerable<Profile>().Where(profile => profile.ProfileID == nProfileId);
                            Profile ObjProfile = lstProfile.FirstOrDefault();
                            // Set before any SQL in this group; if no profile has this ID it stays
                            // null unless the fallback search below replaces it.
                            m_ObjProfile = ObjProfile;

                            if (ObjProfile != null)
                            {
                                // Same exact, case-sensitive FolderPath match and
                                // SiteCollectionSelected flag as in ClassifySelectedOD.
                                IEnumerable<Sharefolder> objSF = ObjProfile.Dataset.Sharefolders.Where(x => x.FolderPath.Equals(siteURL)).Where(y => y.SiteCollectionSelected == 1);
                                if (objSF.Count() != 0)
                                {
                                    bIsSiteCollectionURL = true;
                                    WriteErrorLog("ODDeclassification", "Profile found with site collection selected in it");
                                }
                            }

                            if (!bIsSiteCollectionURL)
                            {
                                // Fallback: profiles are scanned in list order and the first one
                                // with a selected Sharefolder for this site wins; the inner break
                                // leaves the folder loop, and the flag check at the top of the
                                // outer loop stops the profile scan.
                                IEnumerable<Profile> lstAllProfile = pProfileList.Value.AsEnumerable<Profile>();
                                WriteErrorLog("ODDeclassification", "Profile with above ID and site collection selected not found. Fetching in other profiles");
                                foreach (Profile profile in lstAllProfile)
                                {
                                    if (bIsSiteCollectionURL) break;
                                    foreach (Sharefolder sFolder in profile.Dataset.Sharefolders)
                                    {
                                        if (sFolder.FolderPath == siteURL && sFolder.SiteCollectionSelected == 1)
                                        {
                                            // Both the local profile and m_ObjProfile switch, so
                                            // credentials, templates and the target database all
                                            // come from the matching profile rather than the
                                            // requested one.
                                            ObjProfile = profile;
                                            m_ObjProfile = profile;
                                            bIsSiteCollectionURL = true;
                                            WriteErrorLog("ODDeclassification", "Site collection selected in another profile with ID: " + profile.ProfileID.ToString());
                                            break;
                                        }
                                    }
                                }
                            }

                            if (bIsSiteCollectionURL)
                            {
                                WriteErrorLog("ODDeclassification", "Profile matched");
                                #region Sysazo DLLs
                                // Same decode-or-use-as-stored rule for the dataset password as in
                                // ClassifySelectedOD.
                                string Username = ObjProfile.Dataset.Username;
                                string password = "";
                                try
                                {
                                    password = DecryptString(ObjProfile.Dataset.Password);
                                }
                                catch (Exception ex1)
                                {
                                    if (ex1.Message.Contains("Could not find any recognizable digits.") || ex1.Message.Contains("Additional non-parsable characters"))
                                    {
                                        password = ObjProfile.Dataset.Password;
                                    }
                                }

                                SPCredentials m_SPCredentials = new SPCredentials
                                {
                                    Site = siteURL,
                                    UserName = Username,
                                    Password = password
                                };
                                #endregion Sysazo DLLs

                                // One ClientContext per site group, disposed in the finally below.
                                ClientContext objClientContext = new ClientContext(siteURL);
                                try
                                {
                                    #region "Sysazo Changes for obtaining the client context"
                                    objClientContext.Credentials = CredentialHelper.GetCredentials(m_SPCredentials);

                                    Site objSite = objClientContext.Site;
                                    Web objSPWeb = objSite.RootWeb;
                                    objClientContext.Load(objSite);

                                    ///Load Web 
                                    objClientContext.Load(objSPWeb);


                                    ///Load all subwebs in one shot
                                    WebCollection objSPWebCollection = objSPWeb.Webs;
                                    objClientContext.Load(objSPWebCollection);

                                    // Site, root web and subwebs are fetched in one round trip; an
                                    // authentication or connection failure goes to the group's
                                    // catch and is recorded against every path.
                                    objClientContext.ExecuteQuery();

                                    #endregion "Sysazo Changes for obtaining the client context"

                                    WriteErrorLog("ODDeclassification", "Context created with credentials");
                                    // Each distinct AbsolutePath is handled once using its first
                                    // record, but every record for the path contributes its
                                    // ContentType to the set of patterns removed.
                                    IEnumerable<IGrouping<string, ODDeclassification>> sortedResult2 = listReclassify.ToList().GroupBy(x => x.AbsolutePath);

                                    foreach (IGrouping<string, ODDeclassification> currentGroup2 in sortedResult2)
                                    {
                                        string webURL = currentGroup2.ElementAt(0).WebURL;
                                        string listName = currentGroup2.ElementAt(0).ListName;
                                        int listItemID = currentGroup2.ElementAt(0).ListItemId;
                                        string absolutePath = currentGroup2.ElementAt(0).AbsolutePath;
                                        string listItemName = currentGroup2.ElementAt(0).ListItemName;
                                        WriteErrorLog("ODDeclassification", "Declassifying: " + listItemName);

                                        #region Start Declassify 
                                        try
                                        {
                                            //Load Web
                                            Web objSPDCWeb = objSite.OpenWeb(webURL);
                                            objClientContext.Load(objSPDCWeb);
                                            objClientContext.ExecuteQuery();

                                            string webServerRelativeURL = objSPDCWeb.ServerRelativeUrl;

                                            //Load list
                                            List objSPList = objSPDCWeb.Lists.GetByTitle(listName);
                                            // Unlike reclassification the lists collection is not
                                            // loaded first; GetByTitle fails at this ExecuteQuery
                                            // if the title does not exist, ending in the per-file
                                            // catch.
                                            objClientContext.Load(objSPList);
                                            objClientContext.ExecuteQuery();

                                            ListItem objSPListItem = null;

                                            // Same ID lookup with the same "Item does not exist"
                                            // fallback: check the stored path, then search the
                                            // stored folder by file name.
                                            try
                                            {
                                                /// Load list item by ID
                                                objSPListItem = objSPList.GetItemById(listItemID);
                                                objClientContext.Load(objSPListItem);
                                                objClientContext.ExecuteQuery();
                                            }
                                            catch (Exception error)
                                            {
                                                if (error.Message.Contains("Item does not exist"))
                                                {
                                                    WriteErrorLog("ODDeclassification", "List Item does not exist with same ID");
                                                    // Get OneDrive From URL
                                                    // Get Server relative from URL
                                                    // Check item exists or not
                                                    // If item does not exists get item by caml 



                                                    string ServerRelativePath = "";
                                                    try
                                                    {
                                                        using (OneDriveClassification objODClassification = new OneDriveClassification())
                                                        {
                                                            string ExactSite = objODClassification.GetExactSite(absolutePath);

                                                            ServerRelativePath = absolutePath.Replace(ExactSite, "");

                                                            // Get file by server relative path
                                                            objClientContext.Web.GetFileByServerRelativeUrl(ServerRelativePath);
                                                            objClientContext.ExecuteQuery();
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        if (ex.Message.Contains("not found"))
                                                        {
                                                            WriteErrorLog("ODDeclassification", "List Item does not exist with same ID or name");

                                                            string sql_del = @"DELETE FROM [tblOneDriveSensitiveData]
                                                                WHERE AbsolutePath = @AbsolutePath";
                                                            ExecuteCommand(sql_del, new SqlParameter("@AbsolutePath", absolutePath));

                                                            logError(nProfileId, CentralAdminURL, "DCOD", absolutePath, listItemName, listItemID, siteURL, webURL, listName, "", "", "Could not declassify: Object could not be found", "Low");
                                                            // The row is gone and the error recorded; continue
                                                            // moves on to the next path.
                                                            continue;
                                                        }
                                                    }

                                                    ServerRelativePath = ServerRelativePath.Replace(listItemName, "");

                                                    CamlQuery camlQuery = new CamlQuery();

                                                    if (ServerRelativePath != "")
                                                    {
                                                        camlQuery.FolderServerRelativeUrl = ServerRelativePath;
                                                    }

                                                    string viewCaml = @"<View><Query><Where><Eq><FieldRef Name='FileLeafRef' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(listItemName) + "</Value></Eq></Where></Query></View>";
                                                    camlQuery.ViewXml = viewCaml;
                                                    ListItemCollection items = objSPList.GetItems(camlQuery);

                                                    objClientContext.Load(items);
                                                    objClientContext.ExecuteQuery();

                                                    if (items.Count > 0)
                                                    {
                                                        objSPListItem = items.First();
                                                    }
                                                    else
                                                    {
                                                        WriteErrorLog("ODDeclassification", "List Item does not exist with same ID or name");

                                                        string sql_del = @"DELETE FROM [tblOneDriveSensitiveData]
                                                                WHERE AbsolutePath = @AbsolutePath";
                                                        ExecuteCommand(sql_del, new SqlParameter("@AbsolutePath", absolutePath));

                                                        logError(nProfileId, CentralAdminURL, "DCOD", absolutePath, listItemName, listItemID, siteURL, webURL, listName, "", "", "Could not declassify: Object could not be found", "Low");
                                                        continue;
                                                    }
                                                }
                                            }

                                            if (objSPListItem != null)
                                            {
                                                // Reloading makes FieldValues available whether the
                                                // item came from the ID lookup or from the name
                                                // search.
                                                objClientContext.Load(objSPListItem);
                                                objClientContext.ExecuteQuery();

                                                WriteErrorLog("ODDeclassification", "Target List Item id Exists");

                                                #region Check if the list item has been moved or renamed
                                                // This classifier is used only for GetExactSite and
                                                // is disposed in the finally below, also when a
                                                // continue inside the try leaves early.
                                                OneDriveClassification objODClasifier = new OneDriveClassification();
                                                try
                                                {
                                                    string targetFileRef = objSPListItem.FieldValues["FileRef"].ToString();

                                                    string extactSite = objODClasifier.GetExactSite(absolutePath);

                                                    string targetAbsoluteURL = extactSite + targetFileRef;

                                                    // Same "_." rule as in reclassification: the live
                                                    // file name is swapped for the Title before
                                                    // comparing with the stored path.
                                                    if (targetAbsoluteURL.Contains("_.") && !absolutePath.Contains("_."))
                                                    {
                                                        string targetFileLeafRef = objSPListItem.FieldValues["FileLeafRef"].ToString();
                                                        string targetTitle = objSPListItem.FieldValues["Title"].ToString();
                                                        targetAbsoluteURL = targetAbsoluteURL.Replace(targetFileLeafRef, targetTitle);
                                                    }


                                                    // A different URL means the file moved or was
                                                    // renamed; it is then kept only if a file with the
                                                    // stored name still exists in the stored folder.
                                                    if (targetAbsoluteURL != absolutePath)
                                                    {
                                                        WriteErrorLog("ODDeclassification", "List Item may have been moved or renamed");

                                                        string ServerRelativePath = "";
                                                        try
                                                        {
                                                            using (OneDriveClassification objODClassification = new OneDriveClassification())
                                                            {
                                                                string ExactSite = objODClassification.GetExactSite(absolutePath);

                                                                ServerRelativePath = absolutePath.Replace(ExactSite, "");

                                                                // Get file by server relative path
                                                                objClientContext.Web.GetFileByServerRelativeUrl(ServerRelativePath);
                                                                objClientContext.ExecuteQuery();
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            if (ex.Message.Contains("not found"))
                                                            {
                                                                WriteErrorLog("ODDeclassification", listItemName + "Item does not exist");

                                                                string sql_del = @"DELETE FROM [tblOneDriveSensitiveData]
                                                                WHERE AbsolutePath = @AbsolutePath";
                                                                ExecuteCommand(sql_del, new SqlParameter("@AbsolutePath", absolutePath));

                                                                logError(nProfileId, CentralAdminURL, "DCOD", absolutePath, listItemName, listItemID, siteURL, webURL, listName, "", "", "Could not declassify: Object could not be found", "Low");
                                                                continue;
                                                            }
                                                        }

                                                        ServerRelativePath = ServerRelativePath.Replace(listItemName, "");

                                                        CamlQuery camlQuery = new CamlQuery();

                                                        if (ServerRelativePath != "")
                                                        {
                                                            camlQuery.FolderServerRelativeUrl = ServerRelativePath;
                                                        }

                                                        string viewCaml = @"<View><Query><Where><Eq><FieldRef Name='FileLeafRef' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(listItemName) + "</Value></Eq></Where></Query></View>";
                                                        camlQuery.ViewXml = viewCaml;
                                                        ListItemCollection items = objSPList.GetItems(camlQuery);

                                                        objClientContext.Load(items);
                                                        objClientContext.ExecuteQuery();

                                                        if (items.Count > 0)
                                                        {
                                                            objSPListItem = items.First();
                                                        }
                                                        else
                                                        {
                                                            WriteErrorLog("ODDeclassification", "List Item does not exist with same ID or name");

                                                            string sql_del = @"DELETE FROM [tblOneDriveSensitiveData]
                                                                WHERE AbsolutePath = @AbsolutePath";
                                                            ExecuteCommand(sql_del, new SqlParameter("@AbsolutePath", absolutePath));

                                                            logError(nProfileId, CentralAdminURL, "DCOD", absolutePath, listItemName, listItemID, siteURL, webURL, listName, "", "", "Could not declassify: Object could not be found", "Low");
                                                            continue;
                                                        }
                                                    }
                                                    #endregion

                                                    #region Check if a file with a different name has been renamed to the same name as the item being declassified
                                                    // Numeric extensions use Title as the name, as in
                                                    // reclassification; a case-insensitive mismatch with
                                                    // the stored name deletes the row and skips the
                                                    // file.
                                                    string targetObjectName = objSPListItem.FieldValues["FileLeafRef"].ToString();
                                                    string targetFileExtenstion = targetObjectName.Substring(targetObjectName.LastIndexOf('.') + 1);
                                                    int numericExtension;
                                                    if (int.TryParse(targetFileExtenstion, out numericExtension))
                                                    {
                                                        try
                                                        {
                                                            targetObjectName = objSPListItem.FieldValues["Title"].ToString();
                                                        }
                                                        catch (Exception)
                                                        {
                                                            targetObjectName = objSPListItem.FieldValues["FileLeafRef"].ToString();
                                                        }

                                                        if (targetObjectName == "")
                                                        {
                                                            targetObjectName = objSPListItem.FieldValues["FileLeafRef"].ToString();
                                                        }
                                                    }

                                                    WriteErrorLog("ODDeclassification", "List Item aquired: " + targetObjectName);
                                                    if (targetObjectName.ToLower() != listItemName.ToLower())
                                                    {
                                                        string sql_del = @"DELETE FROM [tblOneDriveSensitiveData]
                                                                WHERE AbsolutePath = @AbsolutePath";
                                                        ExecuteCommand(sql_del, new SqlParameter("@AbsolutePath", absolutePath));

                                                        logError(nProfileId, CentralAdminURL, "DCOD", absolutePath, listItemName, listItemID, siteURL, webURL, listName, "", "", "Could not declassify: Object could not be found", "Low");
                                                        continue;
                                                    }
                                                    else
                                                    {
                                                        listItemName = targetObjectName;
                                                    }

                                                    #endregion

                                                    #region Remove tags
                                                    // Each record for this path adds its ContentType;
                                                    // these names are the patterns removed from the
                                                    // item's tag below.
                                                    List<string> contentTypes = new List<string>();
                                                    bool isFirstTime = true;
                                                    string inQuery = string.Empty;
                                                    for (int indexrow = 0; indexrow < currentGroup2.Count(); indexrow++)
                                                    {
                                                        string columnvalue = currentGroup2.ElementAt(indexrow).ContentType;
                                                        contentTypes.Add(columnvalue);
                                                        string formattedQuery = columnvalue.Replace("'", "''");
                                                        if (isFirstTime)
                                                        {
                                                            inQuery = "N'" + formattedQuery + "'";
                                                            isFirstTime = false;
                                                        }
                                                        else
                                                        {
                                                            inQuery = inQuery + ", N'" + formattedQuery + "'";
                                                        }
                                                    }

                                                    // The Tagging object is disposed in the finally,
                                                    // including when the missing-tag check below
                                                    // continues early.
                                                    Tagging objTagging = new Tagging();
                                                    try
                                                    {
                                                        ModifyDetails objMDetails = new ModifyDetails();


                                                        ///File TagText Metadate
                                                        string tagText = "";
                                                        string complianceTag = "";
                                                        try
                                                        {
                                                            // If either tag field is missing or null, reading it
                                                            // throws; the row is then deleted and the file
                                                            // skipped without an error record, so it is treated
                                                            // as having no tags left to remove.
                                                            tagText = objSPListItem["LSTag1"].ToString();
                                                            complianceTag = objSPListItem["LSTag4"].ToString();
                                                        }
                                                        catch (Exception)
                                                        {
                                                            string sql_del = @"DELETE FROM [tblOneDriveSensitiveData]
                                                                WHERE AbsolutePath = @AbsolutePath";
                                                            ExecuteCommand(sql_del, new SqlParameter("@AbsolutePath", absolutePath));

                                                            continue;
                                                        }

                                                        long totalScore = 0;

                                                        string tagValueText = string.Empty;

                                                        // LSTag3 is passed through GetTagsFromSP and the
                                                        // result converted through double and truncated to
                                                        // long, so "12.7" gives 12 and unparsable text gives
                                                        // 0. A null LSTag3 makes ToString throw here, ending
                                                        // the file in the per-file catch.
                                                        if (!string.IsNullOrEmpty(objSPListItem["LSTag3"].ToString()))
                                                        {

                                                            tagValueText = objSPListItem["LSTag3"].ToString();
                                                            tagValueText = objTagging.GetTagsFromSP(tagValueText);

                                                            try
                                                            {
                                                                totalScore = (long)Convert.ToDouble(tagValueText);
                                                            }
                                                            catch (Exception)
                                                            {
                                                                totalScore = 0;
                                                            }

                                                        }
                                                        else
                                                        {
                                                            tagValueText = string.Empty;
                                                        }

                                                        WriteErrorLog("ODDeclassification", "Existing Tag retrieved");
                                                        // The stored tag is cut to start at "*ps" and its
                                                        // closing div markup removed before GeDDTag produces
                                                        // the text the serializer reads; a tag without "*ps"
                                                        // makes Substring throw and the file ends in the
                                                        // per-file catch.
                                                        tagText = tagText.Substring(tagText.IndexOf("*ps"));
                                                        tagText = tagText.Replace("</div>", "");
                                                        // The current Modified time and Editor are captured
                                                        // before any change so that the non-OneDrive update
                                                        // below can write them back; a null Modified value
                                                        // makes the unboxing cast throw.
                                                        objMDetails.ByTime = (DateTime)objSPListItem["Modified"];
                                                        objMDetails.ByName = (FieldUserValue)objSPListItem["Editor"];
                                                        string tagString = objTagging.GeDDTag(tagText);
                                                        string tagString1 = "";

                                                        // The compliance tag is trimmed at "*crm" the same
                                                        // way; the compliance tag written back is rebuilt
                                                        // from scratch below rather than edited.
                                                        complianceTag = complianceTag.Substring(complianceTag.IndexOf("*crm"));
                                                        complianceTag = complianceTag.Replace("</div>", "");
                                                        string comptagString1 = objTagging.GeDDTag(complianceTag);
                                                        string complianceTagString = "";

                                                        // deserialize tag text from sharepoint to delete it's subtags if exists..
                                                        PatternSPDDCSet patSetSPDDC = null;

                                                        Dictionary<string, PatternElement> patterns = new Dictionary<string, PatternElement>();
                                                        tagString = tagString.Replace("\n", "");
                                                        tagString = tagString.Replace("\r", "");
                                                        List<PatternSPDDC> patListSPDDC = new List<PatternSPDDC>();
                                                        // The shared serializer reads the "ps" root. Newlines
                                                        // are stripped first so the serializer sees one
                                                        // continuous fragment.
                                                        XmlSerializer objXmlSerializerSP = Tagging.PatternSetSerializer;
                                                        using (StringReader stringReader = new StringReader(tagString))
                                                        {
                                                            // Invalid tag XML makes Deserialize throw and the
                                                            // file ends in the per-file catch with its row
                                                            // untouched. The patterns are copied to patListSPDDC
                                                            // and those whose Name is one of the content types
                                                            // are removed from the copy; the loop walks a
                                                            // separate list, so removing is allowed. Example:
                                                            // patterns A, B and C with content type B leave A
                                                            // and C.
                                                            patSetSPDDC = (PatternSPDDCSet)objXmlSerializerSP.Deserialize(stringReader);
                                                            // remove subtags genrated while classification
                                                            patListSPDDC = patSetSPDDC.PatternsSP.ToList();

                                                            foreach (PatternSPDDC patObj in patSetSPDDC.PatternsSP.ToList())
                                                            {
                                                                if (contentTypes.Contains(patObj.Name))
                                                                    patListSPDDC.Remove(patObj);
                                                            }
                                                        }

                                                        // calculate sum of classification type score
                                                        long totalAdvanceRisk = 0;
                                                        long totalMonetartyValue = 0;
                                                        long totalCount = 0;
                                                        string classificationType = "";
                                                        string complianceTagging = "";
                                                        // Totals are rebuilt from the remaining patterns,
                                                        // with risk and monetary value each weighted by the
                                                        // pattern's count. Example: A with risk 3, monetary
                                                        // 10, count 2 and C with risk 1, monetary 0, count 4
                                                        // give risk 3×2 + 1×4 = 10, monetary 20, count 6 and
                                                        // the classification text " ; A ; C".
                                                        foreach (PatternSPDDC patternSP in patListSPDDC)
                                                        {
                                                            if (!string.IsNullOrEmpty(patternSP.Name))
                                                            {
                                                                PatternElement patternEl = new PatternElement();
                                                                patternEl.RiskLevel = patternSP.RiskLevel;
                                                                patternEl.Confidence = patternSP.Confidence;
                                                                patternEl.count = patternSP.Count;
                                                                patternEl.Monetary = patternSP.Monetary;

                                                                // A name that appears twice is counted once, using
                                                                // its first occurrence.
                                                                if (!patterns.ContainsKey(patternSP.Name))
                                                                {
                                                                    // classificationType accumulates each name once,
                                                                    // each preceded by " ; ".
                                                                    patterns.Add(patternSP.Name, patternEl);
                                                                    classificationType = classificationType + " ; " + patternSP.Name;

                                                                    totalAdvanceRisk = totalAdvanceRisk + (patternEl.RiskLevel * patternEl.count);
                                                                    totalMonetartyValue = totalMonetartyValue + (patternEl.Monetary * patternEl.count);
                                                                    totalCount = totalCount + patternEl.count;

                                                                }

                                                            }
                                                        }
                                                        // With no patterns left tagString1 stays empty, and
                                                        // that empty string is what goes through GetSPTag
                                                        // into LSTag1.
                                                        if (patterns.Count != 0)
                                                            tagString1 = objTagging.GetSerializeString(patterns, false);

                                                        string complanceTag = string.Empty;
                                                        string regulationTag = string.Empty;
                                                        // A template is listed once in the compliance tag
                                                        // when any pattern of any of its tags is still
                                                        // present; the Contains check on the accumulated
                                                        // "<t>name</t>" text keeps a template from being
                                                        // added twice.
                                                        foreach (Template templateTemp in ObjProfile.Templates.TemplateList)
                                                        {
                                                            foreach (Tag tag in templateTemp.Tags.TagList)
                                                            {
                                                                foreach (Pattern patternTemp in tag.Patterns.PatternList)
                                                                {
                                                                    if (patterns.ContainsKey(patternTemp.Name))
                                                                    {
                                                                        string reportRegulationName = "<t>" + templateTemp.Name + "</t>";

                                                                        if (!regulationTag.Contains(reportRegulationName))
                                                                        {
                                                                            regulationTag = regulationTag + reportRegulationName;
                                                                            complianceTagging = complianceTagging + ";" + templateTemp.Name;
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }

                                                        complanceTag = "<cps>" + regulationTag + "</cps>";

                                                        // With the earlier example and one matching template
                                                        // T, the compliance tag becomes
                                                        // "<crm><cps><t>T</t></cps><rlt>10</rlt><mvt>20</mvt><count>6</count></crm>".
                                                        string complianceCounter = "<rlt>" + totalAdvanceRisk.ToString() + "</rlt><mvt>" + totalMonetartyValue.ToString() + "</mvt>" + "<count>" + totalCount.ToString() + "</count>";

                                                        complanceTag = "<crm>" + complanceTag + complianceCounter + "</crm>";

                                                        complianceTagString = complanceTag;
                                                        // Each tag field below is first set to an empty
                                                        // string and then to the new value; both assignments
                                                        // belong to the same pending update, and the later
                                                        // one is what gets saved.
                                                        WriteErrorLog("ODDeclassification", "Modified tag prepared");
                                                        // Updating tag value of file
                                                        objSPListItem["LSTag1"] = string.Empty;
                                                        objSPListItem["LSTag1"] = objTagging.GetSPTag(tagString1);

                                                        objSPListItem["LSTag4"] = string.Empty;
                                                        objSPListItem["LSTag4"] = objTagging.GetSPTag(complianceTagString);

                                                        // LSTag3 is raised by one on every declassification,
                                                        // for example 12 becomes 13, and is stored through
                                                        // GetSPTag.
                                                        totalScore = totalScore + 1;
                                                        string strScore = totalScore.ToString();

                                                        objSPListItem["LSTag3"] = objTagging.GetSPTag(strScore);
                                                        // For the OneDrive for Business component
                                                        // SystemUpdate saves the fields without a new
                                                        // version and without changing Modified and Editor;
                                                        // otherwise Update is used and the captured Modified
                                                        // and Editor values are written back so they stay
                                                        // unchanged.
                                                        if (ObjProfile.Dataset.Component == "OneDrive for Business")
                                                        {
                                                            objSPListItem.SystemUpdate();
                                                        }
                                                        else
                                                        {
                                                            
                                                            objSPListItem["Modified"] = objMDetails.ByTime;
                                                            objSPListItem["Editor"] = objMDetails.ByName;
                                                            objSPListItem.Update();
                                                        }

                                                        // This ExecuteQuery commits the field changes; if it
                                                        // fails, the per-file catch runs and the SQL below
                                                        // is never reached, so the database row is not
                                                        // touched.
                                                        objClientContext.Load(objSPListItem);
                                                        objClientContext.ExecuteQuery();

                                                        // The list is reloaded after the update in a second
                                                        // round trip.
                                                        objClientContext.Load(objSPList);
                                                        objClientContext.ExecuteQuery();
                                                        WriteErrorLog("ODDeclassification", "Tag value of List Item updated");
                                                        // Delete all files classification results indexes from DB for all file/calssification types


                                                        char[] charsToTrim = { ';', ' ' };
                                                        // Leading separators from the accumulation are
                                                        // trimmed, so " ; A ; C" becomes "A ; C" and ";T"
                                                        // becomes "T".
                                                        classificationType = classificationType.TrimStart(charsToTrim);
                                                        complianceTagging = complianceTagging.TrimStart(charsToTrim);

                                                        string sql_Del = "";
                                                        // With no patterns left the row is deleted;
                                                        // otherwise its classification types, totals and
                                                        // compliance list are updated. The three numeric
                                                        // totals are longs written into the SQL text, while
                                                        // the two strings and the path are parameters, and
                                                        // the DELETE simply ignores the parameters it does
                                                        // not use.
                                                        if (classificationType == "" && totalAdvanceRisk == 0 && totalMonetartyValue == 0 && totalCount == 0)
                                                        {
                                                            sql_Del = @"DELETE FROM [tblOneDriveSensitiveData]
                                                                WHERE AbsolutePath = @AbsolutePath";
                                                        }
                                                        else
                                                        {
                                                            sql_Del = @"UPDATE tblOneDriveSensitiveData SET ClassificationType = @ClassificationType, RiskLevel = " + totalAdvanceRisk + ", MonetaryValue = " + totalMonetartyValue + " ,Count =  " + totalCount + " ,Compliance = @Compliance Where AbsolutePath = @AbsolutePath";
                                                        }

                                                        ExecuteCommand(sql_Del,
                                                            new SqlParameter("@ClassificationType", classificationType),
                                                            new SqlParameter("@Compliance", complianceTagging),
                                                            new SqlParameter("@AbsolutePath", absolutePath));
                                                        // This message is written for either statement, and
                                                        // also when ExecuteCommand has swallowed a failure.
                                                        WriteErrorLog("ODDeclassification", "classification type rows deleted from DB");
                                                    }
                                                    finally
                                                    {
                                                        if (objTagging != null)
                                                        {
                                                            objTagging.Dispose();
                                                        }
                                                    }
                                                    #endregion Remove tags
                                                }
                                                finally
                                                {
                                                    if (objODClasifier != null)
                                                    {
                                                        objODClasifier.Dispose();
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                WriteErrorLog("ODDeclassification", "Error: Cannot retrieve List Item");
                                                logError(nProfileId, CentralAdminURL, "DCOD", absolutePath, listItemName, listItemID, siteURL, webURL, listName, "", "", "Could not declassify: cannot retrieve List Item", "Low");
                                            }
                                        }
                                        catch (Exception error)
                                        {
                                            // Per-file catch: the row is deleted only for an "Item
                                            // does not exist" message, and the actual message is
                                            // stored in the error record before the next file.
                                            WriteErrorLog("ODDeclassification", "Error " + error.Message.ToString());

                                            if (error.Message.Contains("Item does not exist"))
                                            {
                                                string sql_del = @"DELETE FROM [tblOneDriveSensitiveData]
                                                                WHERE AbsolutePath = @AbsolutePath";
                                                ExecuteCommand(sql_del, new SqlParameter("@AbsolutePath", absolutePath));
                                            }

                                            logError(nProfileId, CentralAdminURL, "DCOD", absolutePath, listItemName, listItemID, siteURL, webURL, listName, "", "", "Could not declassify: " + error.Message.ToString(), "Low");
                                        }
                                        #endregion End Declassify
                                    }
                                }
                                finally
                                {
                                    if (objClientContext != null)
                                    {
                                        objClientContext.Dispose();
                                    }
                                }
                            }
                            else
                            {
                                // No profile selects this site, even after the fallback search:
                                // every distinct path gets an error record and the group is left
                                // untouched.
                                IEnumerable<IGrouping<string, ODDeclassification>> sortedResult2 = listReclassify.ToList().GroupBy(x => x.AbsolutePath);
                                WriteErrorLog("ODDeclassification", "Profile not found");

                                foreach (IGrouping<string, ODDeclassification> currentGroup2 in sortedResult2)
                                {
                                    string webURL = currentGroup2.ElementAt(0).WebURL;
                                    string listName = currentGroup2.ElementAt(0).ListName;
                                    int listItemID = currentGroup2.ElementAt(0).ListItemId;
                                    string absolutePath = currentGroup2.ElementAt(0).AbsolutePath;
                                    string listItemName = currentGroup2.ElementAt(0).ListItemName;

                                    logError(nProfileId, CentralAdminURL, "DCOD", absolutePath, listItemName, listItemID, siteURL, webURL, listName, "", "", "Could not declassify: No matching profile found.", "Low");
                                }
                                continue;
                            }

                        }
                        catch (Exception error)
                        {
                            // Group-level failures are recorded against every distinct path, with
                            // the same two site-unreachable texts as in reclassification.
                            IEnumerable<IGrouping<string, ODDeclassification>> sortedResult2 = listReclassify.ToList().GroupBy(x => x.AbsolutePath);

                            foreach (IGrouping<string, ODDeclassification> currentGroup2 in sortedResult2)
                            {
                                string webURL = currentGroup2.ElementAt(0).WebURL;
                                string listName = currentGroup2.ElementAt(0).ListName;
                                int listItemID = currentGroup2.ElementAt(0).ListItemId;
                                string absolutePath = currentGroup2.ElementAt(0).AbsolutePath;
                                string listItemName = currentGroup2.ElementAt(0).ListItemName;

                                if (error.Message.Contains("Cannot contact site") || error.Message.Contains("The remote server returned an error"))
                                    logError(nProfileId, CentralAdminURL, "DCOD", absolutePath, listItemName, listItemID, siteURL, webURL, listName, "", "", "Could not declassify: could not contact the specified site", "Low");
                                else
                                    logError(nProfileId, CentralAdminURL, "DCOD", absolutePath, listItemName, listItemID, siteURL, webURL, listName, "", "", "Could not declassify: " + error.Message.ToString(), "Low");
                            }
                        }

                    }
                }
            }
            catch (Exception error)
            {
                // Catches errors outside any group, such as a non-numeric profile ID, and writes
                // them only to the text log.
                WriteErrorLog("ODDeclassification", "Error " + error.Message);
            }
            WriteErrorLog("ODDeclassification", "DeclassifyOD function exit");
            // Forces a full garbage collection once per call, after every client context has been
            // disposed.
            GC.Collect();
        }
    }
}
