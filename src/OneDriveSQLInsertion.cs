/*
 * Moves classification results and error records from cache folders on disk into a SQL Server
 * database on a background loop. A constructor resolves the cache folders and the connection
 * settings, from dbinfo.dat or from a profile's connection string. It then probes the server and
 * starts a BackgroundWorker. About once a second the worker queues Success *.tmp files and runs
 * them as upsert batches. It also loads Failed files into an in-memory DataTable, which is bulk
 * copied into tblODErrorInfo or written back to disk as <pfs> fragments when that fails. The
 * queue, the error table and m_DBInfo are shared state, and StopSQLInsertion ends the loop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;
using XMLManager;

namespace OneDriveClassifier
{
    /// <summary>
    /// The constructor picks one of two modes. Built with a Profile, the instance serves only that
    /// profile's cache folder and database. Built without one, each pass walks every subfolder of
    /// the TempFileServer cache, loads the matching Profiles\&lt;folder&gt;.xml and rebinds
    /// m_DBInfo to that profile's database before reading the folder. Most methods catch and log
    /// their own exceptions, so failures appear in the log rather than at the caller.
    /// </summary>
    public class OneDriveSQLInsertion
    {
        ErrorLogOneDrive objErrorLogOneDrive = new ErrorLogOneDrive();
        /// <summary>
        /// Runs bgWorkerSqlHelper_DoWork; its completed handler starts it again while
        /// m_bIsThreadRunning is true.
        /// </summary>
        private BackgroundWorker _bgWorkerInsertToSql;
        private DataTable m_ODSuccessDataTable = new DataTable();
        /// <summary>
        /// Buffer of error rows waiting for SqlBulkCopy into tblODErrorInfo. Rows are added and
        /// cleared while Locker_Failed is held, in the read, copy and dump paths. Its column order
        /// mirrors that table's first sixteen columns because the copy maps columns by position.
        /// </summary>
        private DataTable m_ODFailedDataTable = new DataTable();
        /// <summary>
        /// Folder of the executing assembly; the root for Logs, DDCModule\OneDrCache, Profiles and
        /// dbinfo.dat.
        /// </summary>
        private string m_DllFolderPath = "";
        /// <summary>
        /// Opened by the constructor only to probe the server and check the two tables; the insert,
        /// copy and schema steps open their own connections.
        /// </summary>
        private SqlConnection m_ObjSqlConnection = new SqlConnection();
        /// <summary>
        /// Loop flag read by the worker and by InsertSuccessSPDataToSQL before each file.
        /// StopSQLInsertion clears it, after which the completed handler no longer restarts the
        /// worker.
        /// </summary>
        private bool m_bIsThreadRunning = true;
        private string m_ComponentName = "";
        /// <summary>
        /// Monitor object guarding m_ODFailedDataTable. C# lock is re-entrant on the same thread,
        /// so ReadFailedDumpSPData can hold it while BulkErrorInfoInsertInMainDB and DumpFailedData
        /// take it again.
        /// </summary>
        private object Locker_Failed = new object();
        private string m_ODSuccessFilePath = "";
        /// <summary>
        /// Folder read for error files. ReadFailedDumpSPData and DumpFailedData reassign it per
        /// profile folder, so it holds whichever folder was used last.
        /// </summary>
        private string m_ODFailedFilePath = "";
        /// <summary>
        /// Search pattern for success files: only *.tmp files in a Success folder are queued.
        /// </summary>
        private string m_Extension = "";
        /// <summary>
        /// Assigned only in the constructors from the probe connection. In profile mode, an
        /// unreachable server at start keeps the worker in its dump-to-disk branch for the life of
        /// the object.
        /// </summary>
        private bool m_bIsCentralSQLRunning;
        /// <summary>
        /// Both table flags come from CheckTableExistance in the constructor and are refreshed at
        /// the end of CreateDestinationDB; in profile mode they gate the success and failed passes.
        /// </summary>
        private bool m_bIsODFailedTableExist;
        private bool m_bIsODSuccessTableExist;
        /// <summary>
        /// Connection settings in use. Both ReadDBInfo overloads replace it, and every connection
        /// string in this class is built from it, so in multi-folder mode its value follows the
        /// last folder read.
        /// </summary>
        private DataAccessLayer.DatabaseInfo m_DBInfo = new DataAccessLayer.DatabaseInfo();
        /// <summary>
        /// Database name last prepared. When m_DBInfo.DatabaseName differs from it,
        /// InsertSuccessSPDataToSQL runs CreateDestinationDB first and then records the new name.
        /// </summary>
        private string m_OldDBName = "";
        /// <summary>
        /// Counter raised by each success scan and wrapped back to 0 once it exceeds 30 while the
        /// scanned folder exists; the 31st scan resets it.
        /// </summary>
        private int iEnumerateResidueDumpsCount = 0;
        /// <summary>
        /// Last seen write time of the profile file. It starts at DateTime's default value, so the
        /// first bIsFileUpdate check in profile mode reports a change.
        /// </summary>
        DateTime m_FileLastUpdateTime = new DateTime();
        /// <summary>
        /// True only when built with a Profile. It selects the single-profile branch in the worker,
        /// in both readers and in DumpFailedData.
        /// </summary>
        private bool m_CallFromDll;
        /// <summary>
        /// m_ClassifiedDataPath is the cache root: the profile's own folder in profile mode,
        /// otherwise TempFileServer, whose subfolders are named after profiles. m_ProfilePath is
        /// filled on first use with &lt;dll&gt;\Profiles.
        /// </summary>
        string m_LogFolderpath = "", m_ProfilePath = "", m_ClassifiedDataPath = "";
        /// <summary>
        /// FIFO of success file paths. Enqueue and Dequeue both lock on the queue's Value, and
        /// Lazy&lt;T&gt; in its default mode creates that value once, even if two threads ask for
        /// it together.
        /// </summary>
        private Lazy<WaitingQueue<string>> _insertQueryWaitingList;

        private bool m_CallFromExt;
        /// <summary>
        /// Profile given to the second constructor; still null in the first, which is why that one
        /// resolves the TempFileServer root.
        /// </summary>
        Profile m_ObjProfile;
        /// <summary>
        /// Builds the multi-folder instance. m_ObjProfile is still null here, so the cache root
        /// becomes TempFileServer and the connection settings come from dbinfo.dat. Any exception
        /// is logged and swallowed, leaving the object as far as it got.
        /// </summary>
        public OneDriveSQLInsertion()
        {
            try
            {
                objErrorLogOneDrive.WriteErrorLog("Starting.....", "OneDriveDB_SQLInsertion", 1);
                Thread.Sleep(1000);
                objErrorLogOneDrive.WriteErrorLog("Hello", "OneDriveDB_SQLInsertion", 1);
                m_DllFolderPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(m_LogFolderpath))
                {
                    m_LogFolderpath = m_DllFolderPath.TrimEnd('\\') + "\\Logs";
                }

                if (!Directory.Exists(m_LogFolderpath))
                {
                    Directory.CreateDirectory(m_LogFolderpath);
                }

                if (string.IsNullOrEmpty(m_ClassifiedDataPath))
                {
                    if (m_ObjProfile == null)
                    {
                        m_ClassifiedDataPath = m_DllFolderPath.TrimEnd('\\') + "\\DDCModule\\OneDrCache\\TempFileServer";
                    }
                    else
                    {
                        m_ClassifiedDataPath = m_DllFolderPath.TrimEnd('\\') + "\\DDCModule\\OneDrCache\\" + m_ObjProfile.Name;
                    }
                }

                // The per-folder readers call Directory.GetDirectories on this root, which throws
                // if the folder is missing.
                if (!Directory.Exists(m_ClassifiedDataPath))
                {
                    Directory.CreateDirectory(m_ClassifiedDataPath);
                }

                // Passing "" selects the string overload, which reads <dll>\dbinfo.dat. Recording
                // the name straight after means the first success pass does not rebuild the schema
                // unless a later read changes the name.
                ReadDBInfo("");
                m_OldDBName = m_DBInfo.DatabaseName;

                // Opens the probe connection into m_ObjSqlConnection. The result is false when the
                // server cannot be reached, and that value later decides the profile-mode worker
                // branch.
                m_bIsCentralSQLRunning = MakeSQLConnection(ref m_ObjSqlConnection);
                objErrorLogOneDrive.WriteErrorLog("Central SQL Running : " + m_bIsCentralSQLRunning, "OneDriveDB_SQLInsertion", 1);

                _bgWorkerInsertToSql = new System.ComponentModel.BackgroundWorker();
                _bgWorkerInsertToSql.WorkerReportsProgress = true;
                _bgWorkerInsertToSql.WorkerSupportsCancellation = true;
                // DoWork runs on a thread-pool thread and loops until m_bIsThreadRunning is false.
                // RunWorkerCompleted starts it again after any exit that is not a cancellation.
                _bgWorkerInsertToSql.DoWork += new System.ComponentModel.DoWorkEventHandler(bgWorkerSqlHelper_DoWork);
                _bgWorkerInsertToSql.RunWorkerCompleted += _bgWorkerInsertToSql_RunWorkerCompleted;
                _bgWorkerInsertToSql.RunWorkerAsync();

                m_Extension = "*.tmp";
                _insertQueryWaitingList = new Lazy<WaitingQueue<string>>();

                // Columns must exist before any row is added to the error buffer.
                CreateColumnInODFailedDataTable();
                // In this mode, Success and Failed sit directly under OneDrCache. The per-folder
                // passes use <subfolder>\Success and <subfolder>\Failed instead.
                m_ODSuccessFilePath = m_DllFolderPath.TrimEnd('\\') + "\\DDCModule\\OneDrCache\\Success";
                if (!Directory.Exists(m_ODSuccessFilePath))
                {
                    Directory.CreateDirectory(m_ODSuccessFilePath);
                }

                m_ODFailedFilePath = m_DllFolderPath.TrimEnd('\\') + "\\DDCModule\\OneDrCache\\Failed";
                if (!Directory.Exists(m_ODFailedFilePath))
                {
                    Directory.CreateDirectory(m_ODFailedFilePath);
                }



                // The table checks need the open probe connection, so they run only when it
                // succeeded; otherwise both flags stay false.
                if (m_bIsCentralSQLRunning)
                {
                    m_bIsODSuccessTableExist = CheckTableExistance(m_ObjSqlConnection, "tblOneDriveSensitiveData");
                    m_bIsODFailedTableExist = CheckTableExistance(m_ObjSqlConnection, "tblODErrorInfo");
                }

                m_CallFromExt = true;

                objErrorLogOneDrive.WriteErrorLog("OneDrive Component Intialize : ", "OneDriveDB_SQLInsertion", 1);
            }
            catch (Exception ex)
            {
                objErrorLogOneDrive.WriteErrorLog("Function Name : SQLInsertion , Error :" + ex.Message, "OneDriveDB_SQLInsertion", 1);
            }
        }

        /// <summary>
        /// Builds the single-profile instance. The cache root is OneDrCache\&lt;profile name&gt;,
        /// the connection settings come from the profile's connection string, and Success and
        /// Failed live under that root. It sets m_CallFromDll, which limits the worker, the readers
        /// and DumpFailedData to this profile.
        /// </summary>
        public OneDriveSQLInsertion(Profile ObjProfile)
        {
            try
            {
                // Assigned first so that the cache root below uses the profile's name.
                m_ObjProfile = ObjProfile;
                objErrorLogOneDrive.WriteErrorLog("Starting.....", "OneDriveDB_SQLInsertion", 1);
                Thread.Sleep(1000);
                objErrorLogOneDrive.WriteErrorLog("Hello", "OneDriveDB_SQLInsertion", 1);
                m_DllFolderPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(m_LogFolderpath))
                {
                    m_LogFolderpath = m_DllFolderPath.TrimEnd('\\') + "\\Logs";
                }

                if (!Directory.Exists(m_LogFolderpath))
                {
                    Directory.CreateDirectory(m_LogFolderpath);
                }

                if (string.IsNullOrEmpty(m_ClassifiedDataPath))
                {
                    if (m_ObjProfile == null)
                    {
                        m_ClassifiedDataPath = m_DllFolderPath.TrimEnd('\\') + "\\DDCModule\\OneDrCache\\TempFileServer";
                    }
                    else
                    {
                        m_ClassifiedDataPath = m_DllFolderPath.TrimEnd('\\') + "\\DDCModule\\OneDrCache\\" + m_ObjProfile.Name;
                    }
                }

                if (!Directory.Exists(m_ClassifiedDataPath))
                {
                    Directory.CreateDirectory(m_ClassifiedDataPath);
                }


                // The Profile overload parses DBConnectionString instead of reading dbinfo.dat.
                ReadDBInfo(ObjProfile);
                m_OldDBName = m_DBInfo.DatabaseName;

                m_bIsCentralSQLRunning = MakeSQLConnection(ref m_ObjSqlConnection);
                objErrorLogOneDrive.WriteErrorLog("Central SQL Running : " + m_bIsCentralSQLRunning, "OneDriveDB_SQLInsertion", 1);

                _bgWorkerInsertToSql = new System.ComponentModel.BackgroundWorker();
                _bgWorkerInsertToSql.WorkerReportsProgress = true;
                _bgWorkerInsertToSql.WorkerSupportsCancellation = true;
                _bgWorkerInsertToSql.DoWork += new System.ComponentModel.DoWorkEventHandler(bgWorkerSqlHelper_DoWork);
                _bgWorkerInsertToSql.RunWorkerCompleted += _bgWorkerInsertToSql_RunWorkerCompleted;
                _bgWorkerInsertToSql.RunWorkerAsync();

                m_Extension = "*.tmp";
                _insertQueryWaitingList = new Lazy<WaitingQueue<string>>();

                CreateColumnInODFailedDataTable();
                // Both paths equal m_ClassifiedDataPath plus \Success or \Failed, the same folders
                // the profile-mode readers and DumpFailedData use.
                m_ODSuccessFilePath = m_DllFolderPath.TrimEnd('\\') + "\\DDCModule\\OneDrCache\\" + ObjProfile.Name + "\\Success";
                if (!Directory.Exists(m_ODSuccessFilePath))
                {
                    Directory.CreateDirectory(m_ODSuccessFilePath);
                }
                m_ODFailedFilePath = m_DllFolderPath.TrimEnd('\\') + "\\DDCModule\\OneDrCache\\" + ObjProfile.Name + "\\Failed";
                if (!Directory.Exists(m_ODFailedFilePath))
                {
                    Directory.CreateDirectory(m_ODFailedFilePath);
                }

                if (m_bIsCentralSQLRunning)
                {
                    m_bIsODSuccessTableExist = CheckTableExistance(m_ObjSqlConnection, "tblOneDriveSensitiveData");
                    m_bIsODFailedTableExist = CheckTableExistance(m_ObjSqlConnection, "tblODErrorInfo");
                }

                m_CallFromDll = true;

                objErrorLogOneDrive.WriteErrorLog("OneDrive Component Intialize : ", "OneDriveDB_SQLInsertion", 1);
            }
            catch (Exception ex)
            {
                objErrorLogOneDrive.WriteErrorLog("Function Name : SQLInsertion , Error :" + ex.Message, "OneDriveDB_SQLInsertion", 1);
            }
        }


        private bool CreateColumnInSPSuccessDataTable()
        {
            bool bRetVal = true;
            try
            {
                m_ODSuccessDataTable.TableName = "tblOneDriveSensitiveData";

                DataColumn dataCol;
                dataCol = new DataColumn("Id");
                dataCol.DataType = typeof(int);
                m_ODSuccessDataTable.Columns.Add(dataCol);
                dataCol = new DataColumn("_When");
                dataCol.DataType = typeof(object);
                m_ODSuccessDataTable.Columns.Add(dataCol);

                bRetVal = true;
            }
            catch (Exception ex)
            {
                objErrorLogOneDrive.WriteErrorLog("Function Name : CreateColumnInODDataTable , Error :" + ex.Message, "OneDriveDB_SQLInsertion", 1);
            }

            return bRetVal;
        }
        /// <summary>
        /// Defines the sixteen columns of the error buffer, all typed object so that a cell accepts
        /// a string, an int or a date. The order matches tblODErrorInfo as CreateDestinationDB
        /// creates it, which SqlBulkCopy relies on when no column mappings are given. A second call
        /// would throw on the duplicate column names and log the error.
        /// </summary>
        private bool CreateColumnInODFailedDataTable()
        {
            bool bRetVal = true;
            try
            {
                m_ODFailedDataTable.TableName = "tblODErrorInfo";

                DataColumn dataCol;
                dataCol = new DataColumn("Id");
                // Id is filled by the server: SqlBulkCopy ignores source values for an identity
                // column unless KeepIdentity is set.
                dataCol.DataType = typeof(Object);
                m_ODFailedDataTable.Columns.Add(dataCol);

                dataCol = new DataColumn("ProfileId");
                dataCol.DataType = typeof(Object);
                m_ODFailedDataTable.Columns.Add(dataCol);

                dataCol = new DataColumn("CentralAdminURL");
                dataCol.DataType = typeof(Object);
                m_ODFailedDataTable.Columns.Add(dataCol);

                dataCol = new DataColumn("ClassifierType");
                dataCol.DataType = typeof(Object);
                m_ODFailedDataTable.Columns.Add(dataCol);

                dataCol = new DataColumn("AgentServer");
                dataCol.DataType = typeof(Object);
                m_ODFailedDataTable.Columns.Add(dataCol);

                dataCol = new DataColumn("AbsolutePath");
                dataCol.DataType = typeof(Object);
                m_ODFailedDataTable.Columns.Add(dataCol);

                dataCol = new DataColumn("ListItemName");
                dataCol.DataType = typeof(Object);
                m_ODFailedDataTable.Columns.Add(dataCol);

                dataCol = new DataColumn("ListItemId");
                dataCol.DataType = typeof(Object);
                m_ODFailedDataTable.Columns.Add(dataCol);

                dataCol = new DataColumn("SiteCollectionURL");
                dataCol.DataType = typeof(Object);
                m_ODFailedDataTable.Columns.Add(dataCol);

                dataCol = new DataColumn("WebURL");
                dataCol.DataType = typeof(Object);
                m_ODFailedDataTable.Columns.Add(dataCol);

                dataCol = new DataColumn("ListName");
                dataCol.DataType = typeof(Object);
                m_ODFailedDataTable.Columns.Add(dataCol);

                dataCol = new DataColumn("ObjectType");
                dataCol.DataType = typeof(Object);
                m_ODFailedDataTable.Columns.Add(dataCol);

                dataCol = new DataColumn("ObjectName");
                dataCol.DataType = typeof(Object);
                m_ODFailedDataTable.Columns.Add(dataCol);

                dataCol = new DataColumn("ErrorMessage");
                dataCol.DataType = typeof(Object);
                m_ODFailedDataTable.Columns.Add(dataCol);

                dataCol = new DataColumn("ErrorTime");
                dataCol.DataType = typeof(Object);
                m_ODFailedDataTable.Columns.Add(dataCol);

                dataCol = new DataColumn("Criticality");
                dataCol.DataType = typeof(Object);
                m_ODFailedDataTable.Columns.Add(dataCol);
                bRetVal = true;
            }
            catch (Exception ex)
            {
                objErrorLogOneDrive.WriteErrorLog("Function Name : CreateColumnInSPFailedDataTable , Error :" + ex.Message, "OneDriveDB_SQLInsertion", 1);
            }
            return bRetVal;
        }
        private void InsertODFailedDataInTable(DateTime _When, string MailPath, string ClassificationType, string AgentServer, string AbsolutePath, DateTime ListItemName, string ListItemId, string SiteCollectionURL, string WebURL, string ListName, int ObjectType, string ObjectName, DateTime ErrorTime, string ReservedStr1, string ErrorMessage, int ReservedInt1, int ReservedInt2, DateTime ReservedDateTime)
        {
            try
            {
                DataRow dataRow = m_ODFailedDataTable.NewRow();

                dataRow["ProfileId"] = _When;
                dataRow["CentralAdminURL"] = MailPath;
                dataRow["ClassifierType"] = ClassificationType;
                dataRow["AgentServer"] = AgentServer;
                dataRow["AbsolutePath"] = AbsolutePath;
                dataRow["ListItemName"] = ListItemName;
                dataRow["ListItemId"] = ListItemId;
                dataRow["SiteCollectionURL"] = SiteCollectionURL;
                dataRow["WebURL"] = WebURL;
                dataRow["ListName"] = ListName;
                dataRow["ObjectType"] = ObjectType;
                dataRow["ObjectName"] = ObjectName;
                dataRow["ErrorMessage"] = ErrorMessage;
                dataRow["ErrorTime"] = ErrorTime;

                m_ODFailedDataTable.Rows.Add(dataRow);
            }
            catch (Exception ex)
            {
                objErrorLogOneDrive.WriteErrorLog("Function Name : InsertSPErrorDataInTable , Error :" + ex.Message, "OneDriveDB_SQLInsertion", 1);
            }
        }
        /// <summary>
        /// Parses a connection string written as five tag-wrapped values: server, database, user,
        /// encrypted password and a Windows-auth flag. Splitting on "&lt;/" and keeping the text
        /// after the last "&gt;" of each piece extracts them. For
        /// "&lt;a&gt;srv&lt;/a&gt;&lt;b&gt;db&lt;/b&gt;&lt;c&gt;u&lt;/c&gt;&lt;d&gt;p&lt;/d&gt;&lt;e&gt;0&lt;/e&gt;",
        /// piece 1 is "a&gt;&lt;b&gt;db" and yields "db". A flag of 0 selects SQL login with the
        /// decrypted password; any other number keeps integrated security. Any exception returns
        /// false without logging.
        /// </summary>
        private bool ReadDBInfo(Profile objProfile)
        {
            bool bRetVal = false;
            try
            {
                string strConnectionString = objProfile.DBConnectionString.ToString();

                string[] dbConfigList = Regex.Split(strConnectionString, "</");

                string strSqlServerName = Regex.Split(dbConfigList[0], ">").LastOrDefault();
                string strDBName = Regex.Split(dbConfigList[1], ">").LastOrDefault();
                string strUserName = Regex.Split(dbConfigList[2], ">").LastOrDefault();
                string strPassword = Regex.Split(dbConfigList[3], ">").LastOrDefault();
                string strWindowsAuth = Regex.Split(dbConfigList[4], ">").LastOrDefault();
                m_DBInfo = new DataAccessLayer.DatabaseInfo();
                m_DBInfo.ServerName = strSqlServerName;
                m_DBInfo.WindowsAuthentication = true;
                if (int.Parse(strWindowsAuth) == 0)
                {
                    m_DBInfo.WindowsAuthentication = false;
                    m_DBInfo.UserName = strUserName;
                    m_DBInfo.Password = SysazoEncryption.DecryptString(strPassword);
                }
                m_DBInfo.DatabaseName = strDBName;
                bRetVal = true;
            }
            catch (Exception ex)
            { }
            return bRetVal;
        }
        /// <summary>
        /// Reads a Unicode text file by line index: 1 server, 2 Windows-auth flag, 3 user, 4
        /// encrypted password, 5 database name; index 0 is not read. At least six lines are
        /// required, otherwise m_DBInfo keeps its previous value and false is returned. A flag of 0
        /// switches to SQL login.
        /// </summary>
        private bool ReadDBInfo(string DataBaseInfoPath = "")
        {
            bool bRetVal = false;
            try
            {
                if (DataBaseInfoPath == "")
                {
                    DataBaseInfoPath = m_DllFolderPath + "\\dbinfo.dat";
                }
                string[] encData = File.ReadAllLines(DataBaseInfoPath, Encoding.Unicode);
                if (encData.Length > 5)
                {
                    m_DBInfo = new DataAccessLayer.DatabaseInfo();
                    m_DBInfo.ServerName = encData[1];
                    m_DBInfo.WindowsAuthentication = true;
                    if (int.Parse(encData[2]) == 0)
                    {
                        m_DBInfo.WindowsAuthentication = false;
                        m_DBInfo.UserName = encData[3];
                        m_DBInfo.Password = SysazoEncryption.DecryptString(encData[4]);
                    }
                    m_DBInfo.DatabaseName = encData[5];
                    bRetVal = true;
                }
            }
            catch (Exception ex)
            {
                objErrorLogOneDrive.WriteErrorLog("Function Name : ReadDBInfo , Error :" + ex.Message, "OneDriveDB_SQLInsertion", 1);
            }
            return bRetVal;
        }
        /// <summary>
        /// Builds a connection string from m_DBInfo with a 120-second connect timeout, opens it and
        /// hands it back through the ref parameter. It returns true only once Open succeeds. If
        /// Open throws, the caller's variable already points at the new, unopened connection.
        /// </summary>
        private bool MakeSQLConnection(ref SqlConnection ObjSqlConnection)
        {
            bool bRetVal = false;
            try
            {
                SqlConnectionStringBuilder sqlBuilder = new SqlConnectionStringBuilder();
                sqlBuilder.InitialCatalog = m_DBInfo.DatabaseName;
                sqlBuilder.DataSource = m_DBInfo.ServerName;
                sqlBuilder.ConnectTimeout = 120;
                // ORs these protocols into the process-wide ServicePointManager setting, so
                // protocols already enabled stay enabled.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Ssl3 | System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                if (m_DBInfo.WindowsAuthentication)
                {
                    sqlBuilder.IntegratedSecurity = true;
                }
                else
                {
                    sqlBuilder.UserID = m_DBInfo.UserName;
                    sqlBuilder.Password = m_DBInfo.Password;
                }
                string connectionString = sqlBuilder.ConnectionString;
                if (m_DBInfo.WindowsAuthentication)
                {
                    // SqlConnectionStringBuilder writes integrated security as True; the text is
                    // rewritten to SSPI, which SqlClient treats as the same setting.
                    connectionString = connectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");
                }
                ObjSqlConnection = new SqlConnection(connectionString);
                ObjSqlConnection.Open();

                bRetVal = true;
            }
            catch (Exception ex)
            {
                objErrorLogOneDrive.WriteErrorLog("Function Name : MakeSQLConnection , Error :" + ex.Message, "OneDriveDB_SQLInsertion", 1);
            }
            return bRetVal;
        }
        /// <summary>
        /// Treats a table as present when SELECT COUNT(*) on it runs without error on the given
        /// open connection. A missing table, a lack of permission or a closed connection all give
        /// false and a log line. Callers in this class pass only fixed table names.
        /// </summary>
        private bool CheckTableExistance(SqlConnection ObjSqlConnection, string TableName)
        {
            bool bRetVal = false;
            string Query = "SELECT COUNT(*) FROM " + TableName;
            try
            {
                using (SqlCommand cmdSQL = new SqlCommand(Query, ObjSqlConnection))
                {
                    cmdSQL.ExecuteScalar();
                    bRetVal = true;
                }
            }
            catch
            {
                bRetVal = false;
                objErrorLogOneDrive.WriteErrorLog(TableName + "SQL Table ont exist.", "OneDriveDB_SQLInsertion", 1);
            }
            return bRetVal;
        }
        /// <summary>
        /// Sends the buffered error rows, over a fresh connection with a 300-second timeout, to the
        /// table named by m_ODFailedDataTable.TableName in the database from m_DBInfo. On success
        /// the buffer is cleared and true is returned. If the connection or the copy fails,
        /// DumpFailedData first writes the rows to Failed folders and the buffer is then cleared.
        /// An empty buffer returns false without connecting.
        /// </summary>
        private bool BulkErrorInfoInsertInMainDB()
        {
            bool bRetVal = false;
            try
            {
                if (m_ODFailedDataTable.Rows.Count > 0)
                {
                    SqlConnectionStringBuilder sqlBuilder = new SqlConnectionStringBuilder();
                    sqlBuilder.DataSource = m_DBInfo.ServerName;
                    sqlBuilder.InitialCatalog = m_DBInfo.DatabaseName;
                    sqlBuilder.IntegratedSecurity = m_DBInfo.WindowsAuthentication;
                    // With Windows auth the user and password are set to empty; otherwise the
                    // stored SQL login is used.
                    sqlBuilder.UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName;
                    sqlBuilder.Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password;
                    string ConnectionString = sqlBuilder.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");

                    using (var objSqlConnection = new SqlConnection(ConnectionString.TrimEnd(';') + ";Connection TimeOut=300"))
                    {
                        // A new SqlConnection starts Closed, so this opens it.
                        if (objSqlConnection.State.ToString() == "Closed")
                        {
                            objSqlConnection.Open();
                        }
                        using (SqlBulkCopy objSqlBulkInsert = new SqlBulkCopy(objSqlConnection))
                        {
                            //Assigning Destination table name.
                            objSqlBulkInsert.DestinationTableName = m_ODFailedDataTable.TableName;
                            //Inserting Datable Into Destination Table.
                            try
                            {
                                // The write and the Clear share one lock, so another holder of
                                // Locker_Failed cannot add rows between the copy and the Clear.
                                lock (Locker_Failed)
                                {

                                    // Sends every row; with no column mappings, columns are
                                    // matched by position.
                                    objSqlBulkInsert.WriteToServer(m_ODFailedDataTable);
                                    bRetVal = true;
                                    m_ODFailedDataTable.Clear();
                                }
                            }
                            catch (Exception ex)
                            {
                                lock (Locker_Failed)
                                {
                                    // DumpFailedData clears the table itself when it completes.
                                    // The Clear here covers a DumpFailedData that throws before
                                    // reaching its own Clear.
                                    DumpFailedData();
                                    m_ODFailedDataTable.Clear();
                                }
                                objErrorLogOneDrive.WriteErrorLog("Function Name : BulkErrorInfoInsertInMainDB  , Error 1 :" + ex.Message, "OneDriveDB_SQLInsertion", 1);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                lock (Locker_Failed)
                {
                    DumpFailedData();
                    m_ODFailedDataTable.Clear();
                }
                objErrorLogOneDrive.WriteErrorLog("Function Name : BulkErrorInfoInsertInMainDB , Error 2 :" + ex.Message, "OneDriveDB_SQLInsertion", 1);
            }
            return bRetVal;
        }
        /// <summary>
        /// Drains the success queue. GetQuery turns each dequeued file into upsert statements, the
        /// server named in the file is added to SharePointServerDetails, and the file is deleted
        /// when that insert did not fail. One connection, opened on first use, serves the whole
        /// pass. The pass ends when the queue empties, when m_bIsThreadRunning is cleared, or when
        /// bIsFileUpdate reports a changed settings file; unprocessed paths stay queued.
        /// </summary>
        private void InsertSuccessSPDataToSQL()
        {
            objErrorLogOneDrive.WriteErrorLog("InsertSuccessSPDataToSQL", "OneDriveDB_SQLInsertion", 1);
            string strLineCout = string.Empty;
            int intLine = 0;
            try
            {
                // A changed database name means m_DBInfo now points elsewhere, so the database and
                // tables are created there before any insert.
                if (m_OldDBName != m_DBInfo.DatabaseName)
                {
                    CreateDestinationDB();
                    m_OldDBName = m_DBInfo.DatabaseName;
                    objErrorLogOneDrive.WriteErrorLog("Central Database IP : " + m_DBInfo.ServerName, "OneDriveDB_SQLInsertion", 1);
                    objErrorLogOneDrive.WriteErrorLog("Central Database Name  : " + m_DBInfo.DatabaseName, "OneDriveDB_SQLInsertion", 1);
                }
                intLine = 0;
                SqlConnectionStringBuilder sqlBuilder = new SqlConnectionStringBuilder();
                sqlBuilder.DataSource = m_DBInfo.ServerName;
                sqlBuilder.InitialCatalog = m_DBInfo.DatabaseName;
                sqlBuilder.IntegratedSecurity = m_DBInfo.WindowsAuthentication;
                sqlBuilder.UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName;
                sqlBuilder.Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password;

                // bIsErrorOccur is true while nothing has failed. It turns false only when the
                // server-row insert throws, and a file is deleted only while it is true. Nothing
                // sets it back to true after a failure, so later files in the same pass stay on
                // disk.
                bool bIsErrorOccur = true;

                using (var ObjSqlConnection = new SqlConnection(sqlBuilder.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI").TrimEnd(';') + ";Connection TimeOut=300"))
                {
                    while (_insertQueryWaitingList.Value.Count > 0)
                    {
                        intLine++;
                        strLineCout = intLine.ToString();
                        objErrorLogOneDrive.WriteErrorLog(strLineCout, "OneDriveDB_SQLInsertion", 1);
                        using (SqlCommand sqlComm = new SqlCommand())
                        {
                            sqlComm.Connection = ObjSqlConnection;
                            sqlComm.CommandTimeout = 180;
                            if (!m_bIsThreadRunning)
                            {
                                break;
                            }
                            // intLine counts files since the last check. The 21st resets it and
                            // consults bIsFileUpdate, so files 21, 42 and 63 trigger checks. A
                            // reported change ends the pass and leaves the rest of the queue for
                            // the next cycle.
                            if (intLine > 20)
                            {

                                intLine = 0;
                                if (bIsFileUpdate())
                                {
                                    break;
                                }
                            }
                            // Opened inside the loop, so a pass with an empty queue never
                            // connects. GetQuery below needs the connection open because it may
                            // execute batches itself.
                            if (ObjSqlConnection.State != ConnectionState.Open)
                            {
                                ObjSqlConnection.Open();
                            }
                            string cacheFilePath = string.Empty;
                            // Dequeues under the same lock that the readers hold when they
                            // Enqueue.
                            lock (_insertQueryWaitingList.Value)
                            {
                                cacheFilePath = _insertQueryWaitingList.Value.Dequeue();
                            }
                            string strSharePointServer = string.Empty;
                            // GetQuery executes full 100-statement batches on sqlComm itself and
                            // returns the remainder plus the last server name it found. It returns
                            // null for a vanished file and "" for an empty one; in both cases the
                            // server stays empty, so nothing below executes.
                            sqlComm.CommandText = GetQuery(cacheFilePath, sqlComm, ref strSharePointServer);

                            objErrorLogOneDrive.WriteErrorLog(sqlComm.CommandText, "query", 5);
                            try
                            {
                                // The remainder runs only when the file named a server, which is
                                // how a missing or empty file is skipped.
                                if (!string.IsNullOrEmpty(strSharePointServer))
                                {
                                    sqlComm.ExecuteNonQuery();
                                }
                            }
                            catch (Exception ex)
                            {
                                objErrorLogOneDrive.WriteErrorLog("ExecuteNonQuery 1 Catch : Error : " + ex.Message, "OneDriveDB_SQLInsertion", 1);
                            }
                            // Adds each server name once. The NOT EXISTS test avoids the
                            // primary-key error that SharePointServerDetails raises on a
                            // duplicate.
                            sqlComm.CommandText = string.Format(@"if not Exists(select {0} from {1} where {0} = @server)
                                                                begin
                                                                insert into {1}([{0}]) Values(@server)
                                                                end", "SharePointServer", "SharePointServerDetails");
                            sqlComm.Parameters.AddWithValue("@server", strSharePointServer);
                            try
                            {
                                if (!string.IsNullOrEmpty(strSharePointServer))
                                {
                                    sqlComm.ExecuteNonQuery();
                                }
                            }
                            catch (Exception ex)
                            {
                                objErrorLogOneDrive.WriteErrorLog("ExecuteNonQuery 2 Catch : Error : " + ex.Message, "OneDriveDB_SQLInsertion", 1);
                                bIsErrorOccur = false;
                            }

                            sqlComm.Dispose();
                            // An empty file arrives here with bIsErrorOccur still true and is
                            // deleted. A path whose file was already removed is skipped by
                            // File.Exists.
                            if (File.Exists(cacheFilePath))
                            {
                                if (bIsErrorOccur)
                                {
                                    File.Delete(cacheFilePath);
                                    objErrorLogOneDrive.WriteErrorLog("Processed File Name : " + cacheFilePath, "OneDriveDB_SQLInsertion", 1);
                                    bIsErrorOccur = true;
                                }
                            }
                            GC.Collect();
                        }
                    }
                    ObjSqlConnection.Close();
                }
            }
            catch (Exception ex)
            {
                objErrorLogOneDrive.WriteErrorLog("Function Name : InsertSuccessSPDataToSQL , Error :" + ex.Message, "OneDriveDB_SQLInsertion", 1);
            }
        }
        private void ReadSuccessDumpSPData(string ClassifiedDataPath)
        {
            try
            {
                iEnumerateResidueDumpsCount += 1;
                objErrorLogOneDrive.WriteErrorLog("ReadSuccessDumpSPData", "OneDriveDB_SQLInsertion", 1);
                if (Directory.Exists(ClassifiedDataPath))
                {
                    System.IO.DirectoryInfo diretoryPath = new System.IO.DirectoryInfo(ClassifiedDataPath);
                    FileInfo[] arrFiles = diretoryPath.GetFiles(m_Extension);
                    var listFileInfo = arrFiles.OrderBy(file => file.CreationTime.DayOfYear).ThenBy(file => file.CreationTime.TimeOfDay).ToList();
                    foreach (var pathFile in listFileInfo)
                    {
                        lock (_insertQueryWaitingList.Value)
                        {
                            _insertQueryWaitingList.Value.Enqueue(pathFile.FullName);
                        }
                    }

                    if (iEnumerateResidueDumpsCount > 30)
                    {
                        iEnumerateResidueDumpsCount = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                objErrorLogOneDrive.WriteErrorLog("Function Name : ReadSuccessDumpSPData , Error :" + ex.Message, "OneDriveDB_SQLInsertion", 1);
            }
        }
        private void ReadFailedDumpSPData(string ClassifiedDataPath)
        {
            try
            {
                IEnumerable<string> files = Directory.EnumerateFiles(ClassifiedDataPath);
                objErrorLogOneDrive.WriteErrorLog("ReadFailedDumpSPData", "OneDriveDB_SQLInsertion", 1);
                lock (Locker_Failed)
                {
                    foreach (string file in files)
                    {
                        string text = File.ReadAllText(file);
                        if (!string.IsNullOrEmpty(text))
                        {
                            if (text.IndexOf("<TV>") == -1)
                            {
                                text = "<TV>" + text + "</TV>";
                            }
                            PatternSPTotalValue patternsTemp = null;
                            XmlRootAttribute xRoot = new XmlRootAttribute();
                            text = text.Replace("\n", "");
                            text = text.Replace("\r", "");
                            xRoot.ElementName = "TV";
                            xRoot.IsNullable = true;
                            XmlSerializer xs = new XmlSerializer(typeof(PatternSPTotalValue), xRoot);
                            using (var reader = new System.IO.StringReader(text))
                            {
                                patternsTemp = (PatternSPTotalValue)xs.Deserialize(reader);
                                foreach (PatternSPCollection pattern in patternsTemp.PatternCollection)
                                {
                                    DataRow dataRow = m_ODFailedDataTable.NewRow();
                                    DateTime ErrorTime = DateTime.Now;
                                    string dateTime = ErrorTime.ToString("yyyy") + "-" + ErrorTime.ToString("MM") + "-" + ErrorTime.ToString("dd") + " " + ErrorTime.ToString("HH") + ":" + ErrorTime.ToString("mm") + ":" + ErrorTime.ToString("ss");
                                    m_ODFailedDataTable.TableName = "tblODErrorInfo";

                                    dataRow["ProfileId"] = pattern.ProfileId;
                                    dataRow["CentralAdminURL"] = pattern.SharePointServer;
                                    dataRow["ClassifierType"] = "NA";
                                    dataRow["AgentServer"] = pattern.AgentServer;
                                    dataRow["AbsolutePath"] = pattern.AbsolutePath.ToString();
                                    dataRow["ListItemName"] = pattern.ListItemName;
                                    dataRow["ListItemId"] = pattern.ListItemId;
                                    dataRow["SiteCollectionURL"] = pattern.SiteCollectionURL.ToString();
                                    dataRow["WebURL"] = pattern.WebURL;
                                    dataRow["ListName"] = pattern.ListName;
                                    dataRow["ObjectType"] = pattern.ObjectType.ToString();
                                    dataRow["ObjectName"] = pattern.ObjectName.ToString();
                                    dataRow["ErrorMessage"] = pattern.ErrorMessage;
                                    dataRow["ErrorTime"] = dateTime;
                                    dataRow["Criticality"] = pattern.Criticality;
                                    m_ODFailedDataTable.Rows.Add(dataRow);

                                    if (m_ODFailedDataTable.Rows.Count > 50)
                                    {
                                        BulkErrorInfoInsertInMainDB();
                                    }
                                }
                            }
                            File.Delete(file);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                objErrorLogOneDrive.WriteErrorLog("Function Name : ReadFailedDumpSPData , Error :" + ex.Message, "OneDriveDB_SQLInsertion", 1);
            }
        }


        /// <summary>
        /// Queues success files for InsertSuccessSPDataToSQL. In profile mode it refreshes m_DBInfo
        /// from the profile object and queues the profile's Success\*.tmp files. Otherwise it
        /// visits each subfolder of the cache root and, when the profile is a OneDrive one and its
        /// table exists, binds m_DBInfo to that profile's database and queues the folder's Success
        /// files. The queue is not cleared first, so paths left by an interrupted pass are queued
        /// again; once the first copy's file is deleted, GetQuery returns null for the duplicate
        /// and no SQL runs.
        /// </summary>
        private void ReadSuccessDumpSPData()
        {
            try
            {
                iEnumerateResidueDumpsCount += 1;
                objErrorLogOneDrive.WriteErrorLog("ReadSuccessDumpSPData", "OneDriveDB_SQLInsertion", 1);
                if (m_CallFromDll)
                {
                    ReadDBInfo(m_ObjProfile);
                    if (Directory.Exists(m_ODSuccessFilePath))
                    {
                        System.IO.DirectoryInfo diretoryPath = new System.IO.DirectoryInfo(m_ODSuccessFilePath);
                        FileInfo[] arrFiles = diretoryPath.GetFiles(m_Extension);
                        // Files are ordered by the creation time's day of year, then its time of
                        // day, so the year plays no part. A file from day 2 of one year sorts
                        // before one from day 364 of the year before.
                        var listFileInfo = arrFiles.OrderBy(file => file.CreationTime.DayOfYear).ThenBy(file => file.CreationTime.TimeOfDay).ToList();
                        foreach (var pathFile in listFileInfo)
                        {
                            lock (_insertQueryWaitingList.Value)
                            {
                                _insertQueryWaitingList.Value.Enqueue(pathFile.FullName);
                            }
                        }

                        if (iEnumerateResidueDumpsCount > 30)
                        {
                            iEnumerateResidueDumpsCount = 0;
                        }
                    }
                }
                else
                {
                    // Each subfolder name is taken as a profile name and looked up as
                    // <dll>\Profiles\<name>.xml.
                    string[] folders = Directory.GetDirectories(m_ClassifiedDataPath);
                    for (int f = 0; f < folders.Count(); f++)
                    {
                        Profile objProfile = null;
                        try
                        {
                            objProfile = null;

                            System.IO.DirectoryInfo diretoryPath = new System.IO.DirectoryInfo(folders[f]);

                            // m_ProfilePath starts empty, so the first folder sets it to
                            // <dll>\Profiles and later folders reuse it.
                            if (!m_ProfilePath.EndsWith("Profiles"))
                            {
                                m_DllFolderPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                                m_ProfilePath = m_DllFolderPath + "\\Profiles";
                            }

                            string strProfileFilePath = m_ProfilePath + @"\" + diretoryPath.Name + ".xml";
                            if (File.Exists(strProfileFilePath))
                            {
                                objProfile = (Profile)XMLParser.ParseXML(strProfileFilePath, typeof(Profile));
                            }
                            // Folders whose profile belongs to another component are skipped. If
                            // no profile file exists, objProfile is still null here: the exception
                            // lands in the empty catch below and the folder's Success files are
                            // queued anyway. Only the continue statements skip a folder.
                            if (objProfile.Dataset.Component != "OneDrive for Business")
                            {
                                continue;
                            }

                            // TimeSpan.Minutes is the minutes part, not the total: an age of 7
                            // minutes passes, while 1 hour 3 minutes gives 3 and does not. A
                            // passing folder with no files directly inside it is deleted
                            // recursively, subfolders included, and the Success check below then
                            // finds nothing.
                            TimeSpan difference = DateTime.Now - diretoryPath.LastWriteTime;
                            if (difference.Minutes > 5)
                            {
                                string[] arrFiles = Directory.GetFiles(diretoryPath.FullName);
                                if (arrFiles.Count() == 0)
                                {
                                    Directory.Delete(diretoryPath.FullName, true);
                                }
                            }

                            // m_DBInfo now describes this folder's database. After the loop it
                            // holds the last folder's settings, which InsertSuccessSPDataToSQL
                            // uses for every queued path.
                            ReadDBInfo(objProfile);
                            SqlConnection objSQLConnection = new SqlConnection();
                            // The folder is skipped when its connection cannot be opened or its
                            // database lacks tblOneDriveSensitiveData.
                            bool bSQLConnection = MakeSQLConnection(ref objSQLConnection);
                            if (bSQLConnection)
                            {
                                bool bTableExist = CheckTableExistance(objSQLConnection, "tblOneDriveSensitiveData");
                                if (!bTableExist)
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                        // Reached after the checks pass, or after any exception inside them.
                        string foldersPath = folders[f] + "\\Success";
                        if (Directory.Exists(foldersPath))
                        {
                            System.IO.DirectoryInfo diretoryPath = new System.IO.DirectoryInfo(foldersPath);
                            FileInfo[] arrFiles = diretoryPath.GetFiles(m_Extension);
                            var listFileInfo = arrFiles.OrderBy(file => file.CreationTime.DayOfYear).ThenBy(file => file.CreationTime.TimeOfDay).ToList();
                            foreach (var pathFile in listFileInfo)
                            {
                                lock (_insertQueryWaitingList.Value)
                                {
                                    _insertQueryWaitingList.Value.Enqueue(pathFile.FullName);
                                }
                            }

                            if (iEnumerateResidueDumpsCount > 30)
                            {
                                iEnumerateResidueDumpsCount = 0;
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                objErrorLogOneDrive.WriteErrorLog("Function Name : ReadSuccessDumpSPData , Error :" + ex.Message, "OneDriveDB_SQLInsertion", 1);
            }
        }
        /// <summary>
        /// Loads error files into m_ODFailedDataTable and flushes it to tblODErrorInfo. Each
        /// non-empty file is parsed as XML with root TV, one row per entry is added with ErrorTime
        /// set to now, and the file is then deleted. Profile mode reads &lt;cache root&gt;\Failed.
        /// Otherwise each subfolder's Failed folder is read after m_DBInfo is bound to that
        /// folder's profile, and the buffer is flushed before the next folder. An exception ends
        /// the whole pass and leaves the current file in place.
        /// </summary>
        private void ReadFailedDumpSPData()
        {
            try
            {
                IEnumerable<string> files = null;
                if (m_CallFromDll)
                {
                    // In profile mode this is the same folder as the constructor's
                    // m_ODFailedFilePath.
                    m_ODFailedFilePath = m_ClassifiedDataPath + "\\Failed";
                    files = Directory.EnumerateFiles(m_ODFailedFilePath);
                    lock (Locker_Failed)
                    {
                        foreach (string file in files)
                        {
                            string text = File.ReadAllText(file);
                            if (!string.IsNullOrEmpty(text))
                            {
                                // DumpFailedData writes one or more bare <pfs> elements per file
                                // with no common root. Wrapping them in <TV> gives the serializer
                                // a single document. Line breaks are removed before parsing.
                                if (text.IndexOf("<TV>") == -1)
                                {
                                    text = "<TV>" + text + "</TV>";
                                }
                                PatternSPTotalValue patternsTemp = null;
                                XmlRootAttribute xRoot = new XmlRootAttribute();
                                text = text.Replace("\n", "");
                                text = text.Replace("\r", "");
                                xRoot.ElementName = "TV";
                                xRoot.IsNullable = true;
                                // The XmlRootAttribute makes this serializer expect TV as the root
                                // element of PatternSPTotalValue.
                                XmlSerializer xs = new XmlSerializer(typeof(PatternSPTotalValue), xRoot);
                                using (var reader = new System.IO.StringReader(text))
                                {
                                    patternsTemp = (PatternSPTotalValue)xs.Deserialize(reader);
                                    foreach (PatternSPCollection pattern in patternsTemp.PatternCollection)
                                    {
                                        DataRow dataRow = m_ODFailedDataTable.NewRow();
                                        DateTime ErrorTime = DateTime.Now;
                                        // Formats the current local time by hand as yyyy-MM-dd
                                        // HH:mm:ss on a 24-hour clock.
                                        string dateTime = ErrorTime.ToString("yyyy") + "-" + ErrorTime.ToString("MM") + "-" + ErrorTime.ToString("dd") + " " + ErrorTime.ToString("HH") + ":" + ErrorTime.ToString("mm") + ":" + ErrorTime.ToString("ss");
                                        m_ODFailedDataTable.TableName = "tblODErrorInfo";

                                        dataRow["ProfileId"] = pattern.ProfileId;
                                        dataRow["CentralAdminURL"] = pattern.SharePointServer;
                                        // The file does not carry a classifier type, so a fixed
                                        // value is stored.
                                        dataRow["ClassifierType"] = "NA";
                                        dataRow["AgentServer"] = pattern.AgentServer;
                                        dataRow["AbsolutePath"] = pattern.AbsolutePath.ToString();
                                        dataRow["ListItemName"] = pattern.ListItemName;
                                        dataRow["ListItemId"] = pattern.ListItemId;
                                        dataRow["SiteCollectionURL"] = pattern.SiteCollectionURL.ToString();
                                        dataRow["WebURL"] = pattern.WebURL;
                                        dataRow["ListName"] = pattern.ListName;
                                        dataRow["ObjectType"] = pattern.ObjectType.ToString();
                                        dataRow["ObjectName"] = pattern.ObjectName.ToString();
                                        dataRow["ErrorMessage"] = pattern.ErrorMessage;
                                        dataRow["ErrorTime"] = dateTime;
                                        dataRow["Criticality"] = pattern.Criticality;
                                        m_ODFailedDataTable.Rows.Add(dataRow);

                                        // Flushes once the buffer passes 50 rows, that is at the
                                        // 51st. BulkErrorInfoInsertInMainDB re-enters
                                        // Locker_Failed on this thread and clears the buffer
                                        // whether or not the copy succeeds.
                                        if (m_ODFailedDataTable.Rows.Count > 50)
                                        {
                                            BulkErrorInfoInsertInMainDB();
                                        }
                                    }
                                }
                                // The file is deleted only after all of its entries are buffered.
                                // An empty file is never deleted and is read again on each pass.
                                File.Delete(file);
                            }
                        }
                    }
                }
                else
                {
                    // Unlike the success reader, this one applies no component filter: every
                    // subfolder with a reachable database and a tblODErrorInfo table is read.
                    string[] folders = Directory.GetDirectories(m_ClassifiedDataPath);
                    for (int f = 0; f < folders.Count(); f++)
                    {
                        Profile objProfile = null;
                        try
                        {
                            objProfile = null;

                            System.IO.DirectoryInfo diretoryPath = new System.IO.DirectoryInfo(folders[f]);
                            if (!m_ProfilePath.EndsWith("Profiles"))
                            {
                                m_DllFolderPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                                m_ProfilePath = m_DllFolderPath + "\\Profiles";
                            }

                            string strProfileFilePath = m_ProfilePath + @"\" + diretoryPath.Name + ".xml";
                            if (File.Exists(strProfileFilePath))
                            {
                                objProfile = (Profile)XMLParser.ParseXML(strProfileFilePath, typeof(Profile));
                            }

                            // Same age and empty-folder test as in ReadSuccessDumpSPData,
                            // including the recursive delete.
                            TimeSpan difference = DateTime.Now - diretoryPath.LastWriteTime;
                            if (difference.Minutes > 5)
                            {
                                string[] arrFiles = Directory.GetFiles(diretoryPath.FullName);
                                if (arrFiles.Count() == 0)
                                {
                                    Directory.Delete(diretoryPath.FullName, true);
                                }
                            }


                            ReadDBInfo(objProfile);
                            SqlConnection objSQLConnection = new SqlConnection();
                            bool bSQLConnection = MakeSQLConnection(ref objSQLConnection);
                            if (bSQLConnection)
                            {
                                bool bTableExist = CheckTableExistance(objSQLConnection, "tblODErrorInfo");
                                if (!bTableExist)
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                continue;
                            }
                        }
                        catch (Exception ex) { }
                        // If this folder has no Failed subfolder, enumerating it throws and the
                        // outer catch ends the whole pass; later folders wait for the next cycle.
                        m_ODFailedFilePath = folders[f] + "\\Failed";
                        files = Directory.EnumerateFiles(m_ODFailedFilePath);
                        lock (Locker_Failed)
                        {
                            foreach (string file in files)
                            {
                                string text = File.ReadAllText(file);
                                if (!string.IsNullOrEmpty(text))
                                {
                                    if (text.IndexOf("<TV>") == -1)
                                    {
                                        text = "<TV>" + text + "</TV>";
                                    }
                                    PatternSPTotalValue patternsTemp = null;
                                    XmlRootAttribute xRoot = new XmlRootAttribute();
                                    text = text.Replace("\n", "");
                                    text = text.Replace("\r", "");
                                    xRoot.ElementName = "TV";
                                    xRoot.IsNullable = true;
                                    XmlSerializer xs = new XmlSerializer(typeof(PatternSPTotalValue), xRoot);
                                    using (var reader = new System.IO.StringReader(text))
                                    {
                                        patternsTemp = (PatternSPTotalValue)xs.Deserialize(reader);
                                        foreach (PatternSPCollection pattern in patternsTemp.PatternCollection)
                                        {
                                            DataRow dataRow = m_ODFailedDataTable.NewRow();
                                            DateTime ErrorTime = DateTime.Now;
                                            string dateTime = ErrorTime.ToString("yyyy") + "-" + ErrorTime.ToString("MM") + "-" + ErrorTime.ToString("dd") + " " + ErrorTime.ToString("HH") + ":" + ErrorTime.ToString("mm") + ":" + ErrorTime.ToString("ss");
                                            m_ODFailedDataTable.TableName = "tblODErrorInfo";

                                            dataRow["ProfileId"] = pattern.ProfileId;
                                            dataRow["CentralAdminURL"] = pattern.SharePointServer;
                                            dataRow["ClassifierType"] = "NA";
                                            dataRow["AgentServer"] = pattern.AgentServer;
                                            dataRow["AbsolutePath"] = pattern.AbsolutePath.ToString();
                                            dataRow["ListItemName"] = pattern.ListItemName;
                                            dataRow["ListItemId"] = pattern.ListItemId;
                                            dataRow["SiteCollectionURL"] = pattern.SiteCollectionURL.ToString();
                                            dataRow["WebURL"] = pattern.WebURL;
                                            dataRow["ListName"] = pattern.ListName;
                                            dataRow["ObjectType"] = pattern.ObjectType.ToString();
                                            dataRow["ObjectName"] = pattern.ObjectName.ToString();
                                            dataRow["ErrorMessage"] = pattern.ErrorMessage;
                                            dataRow["ErrorTime"] = dateTime;
                                            dataRow["Criticality"] = pattern.Criticality;
                                            m_ODFailedDataTable.Rows.Add(dataRow);

                                            if (m_ODFailedDataTable.Rows.Count > 50)
                                            {
                                                BulkErrorInfoInsertInMainDB();
                                            }
                                        }
                                    }
                                    File.Delete(file);
                                }
                            }
                        }
                        // Flushes this folder's remaining rows while m_DBInfo still points at its
                        // database.
                        BulkErrorInfoInsertInMainDB();
                    }
                }
            }
            catch (Exception ex)
            {
                objErrorLogOneDrive.WriteErrorLog("Function Name : ReadFailedDumpSPData , Error :" + ex.Message, "OneDriveDB_SQLInsertion", 1);
            }
        }
        /// <summary>
        /// Writes each buffered error row back to disk as a &lt;pfs&gt; fragment with short tags,
        /// appends it to &lt;Failed folder&gt;\&lt;ticks&gt;.txt, and clears the buffer. Rows
        /// written while DateTime.Now.Ticks is unchanged share one file, which is why the reader
        /// wraps file contents in a root. In profile mode every row goes to the profile's Failed
        /// folder. Otherwise each folder with a readable profile receives the rows whose ProfileId
        /// equals its ProfileID, and a row matching no folder is cleared without being written.
        /// </summary>
        private bool DumpFailedData()
        {
            bool bRetVal = true;
            try
            {
                lock (Locker_Failed)
                {
                    int rowindex = 0;
                    if (m_ODFailedDataTable.Rows.Count > 0)
                    {
                        if (m_CallFromDll)
                        {
                            foreach (DataRow Row in m_ODFailedDataTable.Rows)
                            {
                                rowindex += 1;
                                // ProfileId is unboxed as int, so the stored value must be a boxed
                                // int. Any other type throws, and the outer catch returns false
                                // before the buffer is cleared.
                                var ProfileId = (int)Row["ProfileId"];
                                var CentralAdminURL = Row["CentralAdminURL"].ToString();
                                var ClassifierType = Row["ClassifierType"].ToString();
                                var AgentServer = Row["AgentServer"].ToString();
                                var AbsolutePath = Row["AbsolutePath"].ToString();
                                var ListItemName = Row["ListItemName"].ToString();
                                var ListItemId = Row["ListItemId"].ToString();
                                var SiteCollectionURL = Row["SiteCollectionURL"].ToString();
                                var WebURL = Row["WebURL"].ToString();
                                var ListName = Row["ListName"].ToString();
                                var ObjectType = Row["ObjectType"].ToString();
                                var ObjectName = Row["ObjectName"].ToString();
                                var ErrorMessage = Row["ErrorMessage"].ToString();
                                var ErrorTime = Row["ErrorTime"].ToString();
                                var Criticality = Row["Criticality"].ToString();
                                // The fragment's field order differs from the table's:
                                // CentralAdminURL comes last, as <srv>.
                                var strBulkUpload = string.Format("<pfs>"
                                + "<pi>{0}</pi>"
                                + "<ct>{1}</ct>"
                                + "<as>{2}</as>"
                                + "<ap>{3}</ap>"
                                + "<lin>{4}</lin>"
                                + "<lii>{5}</lii>"
                                + "<scu>{6}</scu>"
                                + "<wu>{7}</wu>"
                                + "<ln>{8}</ln>"
                                + "<obt>{9}</obt>"
                                + "<obn>{10}</obn>"
                                + "<em>{11}</em>"
                                + "<et>{12}</et>"
                                + "<cri>{13}</cri>"
                                 + "<srv>{14}</srv>"
                                + "</pfs>", ProfileId, ClassifierType, AgentServer, AbsolutePath, ListItemName, ListItemId, SiteCollectionURL,
                                WebURL, ListName, ObjectType, ObjectName, ErrorMessage, ErrorTime, Criticality, CentralAdminURL);
                                // Points the shared field at the profile's Failed folder before
                                // writing.
                                m_ODFailedFilePath = m_ClassifiedDataPath + "\\Failed";
                                // One file per tick value; AppendAllText creates it or appends to
                                // it.
                                File.AppendAllText(m_ODFailedFilePath + "\\" + DateTime.Now.Ticks.ToString() + ".txt", strBulkUpload);

                            }
                            m_ODFailedDataTable.Clear();
                        }
                        else
                        {
                            string[] folders = Directory.GetDirectories(m_ClassifiedDataPath);
                            for (int f = 0; f < folders.Count(); f++)
                            {
                                try
                                {
                                    Profile objProfile = null;

                                    System.IO.DirectoryInfo diretoryPath = new System.IO.DirectoryInfo(folders[f]);
                                    if (!m_ProfilePath.EndsWith("Profiles"))
                                    {
                                        m_DllFolderPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                                        m_ProfilePath = m_DllFolderPath + "\\Profiles";
                                    }
                                    string strProfileFilePath = m_ProfilePath + @"\" + diretoryPath.Name + ".xml";
                                    if (File.Exists(strProfileFilePath))
                                    {
                                        objProfile = (Profile)XMLParser.ParseXML(strProfileFilePath, typeof(Profile));
                                    }
                                    // Folders without a profile file are passed over, so their
                                    // rows are written only if another folder's profile has the
                                    // same ProfileID.
                                    if (objProfile != null)
                                    {
                                        foreach (DataRow Row in m_ODFailedDataTable.Rows)
                                        {
                                            rowindex += 1;
                                            var ProfileId = (int)Row["ProfileId"];
                                            var CentralAdminURL = Row["CentralAdminURL"].ToString();
                                            var ClassifierType = Row["ClassifierType"].ToString();
                                            var AgentServer = Row["AgentServer"].ToString();
                                            var AbsolutePath = Row["AbsolutePath"].ToString();
                                            var ListItemName = Row["ListItemName"].ToString();
                                            var ListItemId = Row["ListItemId"].ToString();
                                            var SiteCollectionURL = Row["SiteCollectionURL"].ToString();
                                            var WebURL = Row["WebURL"].ToString();
                                            var ListName = Row["ListName"].ToString();
                                            var ObjectType = Row["ObjectType"].ToString();
                                            var ObjectName = Row["ObjectName"].ToString();
                                            var ErrorMessage = Row["ErrorMessage"].ToString();
                                            var ErrorTime = Row["ErrorTime"].ToString();
                                            var Criticality = Row["Criticality"].ToString();
                                            var strBulkUpload = string.Format("<pfs>"
                                            + "<pi>{0}</pi>"
                                            + "<ct>{1}</ct>"
                                            + "<as>{2}</as>"
                                            + "<ap>{3}</ap>"
                                            + "<lin>{4}</lin>"
                                            + "<lii>{5}</lii>"
                                            + "<scu>{6}</scu>"
                                            + "<wu>{7}</wu>"
                                            + "<ln>{8}</ln>"
                                            + "<obt>{9}</obt>"
                                            + "<obn>{10}</obn>"
                                            + "<em>{11}</em>"
                                            + "<et>{12}</et>"
                                            + "<cri>{13}</cri>"
                                             + "<srv>{14}</srv>"
                                            + "</pfs>", ProfileId, ClassifierType, AgentServer, AbsolutePath, ListItemName, ListItemId, SiteCollectionURL,
                                            WebURL, ListName, ObjectType, ObjectName, ErrorMessage, ErrorTime, Criticality, CentralAdminURL);
                                            // Only rows of this folder's profile are written here,
                                            // so each row lands in the Failed folder of the
                                            // profile it came from.
                                            if (objProfile.ProfileID == ProfileId)
                                            {
                                                m_ODFailedFilePath = folders[f] + "\\Failed";
                                                File.AppendAllText(m_ODFailedFilePath + "\\" + DateTime.Now.Ticks.ToString() + ".txt", strBulkUpload);
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                }
                            }
                            m_ODFailedDataTable.Clear();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                objErrorLogOneDrive.WriteErrorLog("Function Name : DumpFailedData , Error :" + ex.Message, "OneDriveDB_SQLInsertion", 1);
                bRetVal = false;
            }
            return bRetVal;
        }
        /// <summary>
        /// Reports whether a settings file changed since the last check by comparing its
        /// LastWriteTime with m_FileLastUpdateTime: dbinfo.dat when there is no profile,
        /// Profiles\&lt;name&gt;.xml when there is one. Only the profile branch stores the new
        /// time, so there a change is reported once. In the dbinfo.dat branch the stored value
        /// keeps its default, so every check returns true. Errors return false.
        /// </summary>
        private bool bIsFileUpdate()
        {
            bool bRetVal = false;
            try
            {
                if (m_ObjProfile == null)
                {
                    FileInfo storageDetailsPath = new FileInfo(m_DllFolderPath + "\\dbinfo.dat");

                    if (m_FileLastUpdateTime != storageDetailsPath.LastWriteTime)
                    {
                        bRetVal = true;
                    }
                }
                else
                {
                    FileInfo Profile = new FileInfo(m_DllFolderPath + "\\Profiles\\" + m_ObjProfile.Name + ".xml");
                    if (m_FileLastUpdateTime != Profile.LastWriteTime)
                    {
                        bRetVal = true;
                        m_FileLastUpdateTime = Profile.LastWriteTime;
                    }
                }
            }
            catch (Exception ex)
            {
            }
            return bRetVal;
        }
        /// <summary>
        /// Worker loop, one pass per second until m_bIsThreadRunning is false. In profile mode,
        /// each pass runs only if the constructor reached the server and that pass's table existed;
        /// with no server, the error buffer is dumped to disk instead. Without a profile, both
        /// passes run every time and each folder checks its own database. An exception ends the
        /// loop, and the completed handler then starts a new run.
        /// </summary>
        private void bgWorkerSqlHelper_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                objErrorLogOneDrive.WriteErrorLog("Eneter in  : bgWorkerSqlHelper_DoWork ", "OneDriveDB_SQLInsertion", 1);
                while (m_bIsThreadRunning)
                {
                    if (m_CallFromDll)
                    {
                        if (m_bIsCentralSQLRunning)
                        {
                            if (m_bIsODSuccessTableExist)
                            {
                                ReadSuccessDumpSPData();
                                InsertSuccessSPDataToSQL();
                            }
                            if (m_bIsODFailedTableExist)
                            {
                                ReadFailedDumpSPData();
                                // Sends the final batch of fewer than 51 rows, which the
                                // profile-mode reader does not flush itself.
                                if (m_ODFailedDataTable.Rows.Count > 0)
                                {
                                    BulkErrorInfoInsertInMainDB();
                                }
                            }
                        }
                        else
                        {
                            if (m_ODFailedDataTable.Rows.Count > 0)
                            {
                                DumpFailedData();
                            }
                        }
                    }
                    else
                    {
                        ReadSuccessDumpSPData();
                        InsertSuccessSPDataToSQL();
                        ReadFailedDumpSPData();
                        if (m_ODFailedDataTable.Rows.Count > 0)
                        {
                            BulkErrorInfoInsertInMainDB();
                        }
                    }
                    Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                objErrorLogOneDrive.WriteErrorLog("Function Name : bgWorkerSqlHelper_DoWork , Error :" + ex.Message, "OneDriveDB_SQLInsertion", 1);
            }
        }
        /// <summary>
        /// Turns one success file into T-SQL text; the file must already have a TV root because
        /// nothing is wrapped here. Each entry adds one upsert from GetQuery(pattern). Past 100
        /// statements, the text runs on sqlComm, whose connection the caller has opened, and
        /// restarts. So 250 entries execute two batches of 100 and return the last 50.
        /// strSharePointServer takes each entry's server in turn, so the last entry's value wins.
        /// </summary>
        private string GetQuery(string cacheFilePath, SqlCommand sqlComm, ref string strSharePointServer)
        {
            if (!File.Exists(cacheFilePath))
            {
                return null;
            }

            string strInsertRows = string.Empty;
            int lineCount = 1;
            try
            {
                string s = File.ReadAllText(cacheFilePath);
                if (string.IsNullOrEmpty(s))
                {
                    return string.Empty;
                }
                PatternSPTotalValue patternsTemp = null;
                XmlRootAttribute xRoot = new XmlRootAttribute();
                s = s.Replace("\n", "");
                s = s.Replace("\r", "");
                xRoot.ElementName = "TV";
                xRoot.IsNullable = true;
                XmlSerializer xs = new XmlSerializer(typeof(PatternSPTotalValue), xRoot);
                using (var reader = new System.IO.StringReader(s))
                {
                    patternsTemp = (PatternSPTotalValue)xs.Deserialize(reader);
                    foreach (PatternSPCollection pattern in patternsTemp.PatternCollection)
                    {
                        strSharePointServer = pattern.SharePointServer;
                        var lstQuery = GetQuery(pattern);
                        foreach (string strquery in lstQuery)
                        {
                            strInsertRows += strquery + Environment.NewLine;
                            lineCount++;
                            // A failing batch is swallowed and its text is not reset, so the text
                            // keeps growing and is retried with each further statement.
                            if (lineCount > 100)
                            {
                                sqlComm.CommandText = strInsertRows;
                                try
                                {
                                    objErrorLogOneDrive.WriteErrorLog(sqlComm.CommandText, "OneDriveDB_SQLInsertion", 1);
                                    sqlComm.ExecuteNonQuery();
                                    sqlComm.CommandText = string.Empty;
                                    strInsertRows = string.Empty;
                                    lineCount = 1;
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A parse error is logged, and the text built so far is returned with any server
                // already found, so the caller still executes that part.
                objErrorLogOneDrive.WriteErrorLog("Function Name : GetQuery , Error :" + ex.Message, "OneDriveDB_SQLInsertion", 1);
            }
            return strInsertRows;
        }
        /// <summary>
        /// Returns the lowercase hex MD5 of the UTF-8 bytes, 32 characters. Any failure, such as a
        /// null input or the platform refusing MD5 under a FIPS policy, yields an empty string,
        /// which GetQuery(pattern) takes as the cue to call GetHashForFIPS.
        /// </summary>
        public string MD5Hash(string input)
        {
            StringBuilder hash = new StringBuilder();
            try
            {
                MD5CryptoServiceProvider md5provider = new MD5CryptoServiceProvider();
                byte[] bytes = md5provider.ComputeHash(new UTF8Encoding().GetBytes(input));

                for (int i = 0; i < bytes.Length; i++)
                {
                    // x2 gives two zero-padded lowercase hex digits per byte; byte 10 becomes
                    // "0a".
                    hash.Append(bytes[i].ToString("x2"));
                }
            }
            catch (Exception ex)
            {
            }
            return hash.ToString();
        }

        /// <summary>
        /// Fallback checksum: encrypts the input with AES through
        /// CommonTask.EncryptStringToBytes_Aes, using a key and IV decoded from base64 constants,
        /// and returns the ciphertext as base64. Unlike the fixed 32 characters of MD5Hash, its
        /// length grows with the input. Any failure returns an empty string.
        /// </summary>
        public string GetHashForFIPS(string input)
        {
            string val = "";
            try
            {
                byte[] key = System.Convert.FromBase64String("BASE64_AES_KEY_PLACEHOLDER");
                byte[] IV = System.Convert.FromBase64String("BASE64_AES_IV_PLACEHOLDER");
                using (AesCryptoServiceProvider provider = new AesCryptoServiceProvider())
                {
                    CommonTask obj = new CommonTask();
                    val = Convert.ToBase64String(obj.EncryptStringToBytes_Aes(input, key, IV));
                }
            }
            catch
            {
            }
            return val;
        }

        /// <summary>
        /// Builds one upsert statement for a scanned item from its pattern matches. As an iterator,
        /// its body runs only when the caller enumerates it, so an exception outside the inner try
        /// surfaces in the caller's loop. The row is keyed on the path checksum, the path length
        /// and the full path. A matching row is updated, otherwise a new one is inserted, and each
        /// branch sits in a T-SQL TRY with an empty CATCH, so server-side errors are not reported.
        /// </summary>
        private IEnumerable<string> GetQuery(PatternSPCollection patterns)
        {
            long FileCount = 0;
            long FileSize = 0;
            long DataValue = 0;
            string rule = "";
            string ruleType = "";
            string compliance = "";
            string monetary = "";
            string riskLevel = "";
            List<string> distinctTemplateNames = new List<string>();
            List<string> templatenames = new List<string>();
            string query = "";
            DateTime lastClassifyTime = DateTime.Now;
            // Insertion time is formatted by hand as zero-padded yyyy-MM-dd HH:mm:ss on a 24-hour
            // clock, independent of culture.
            string strTempLastClassifyTime = lastClassifyTime.Year.ToString() + "-" + lastClassifyTime.Month.ToString("00") + "-" + lastClassifyTime.Day.ToString("00") + " " + lastClassifyTime.Hour.ToString("00") + ":" + lastClassifyTime.Minute.ToString("00") + ":" + lastClassifyTime.Second.ToString("00");
            char[] charsToTrim = { ';', ' ' };
            // Totals across all sets: Count is summed, MonetaryValue is the sum of Count×Monetary,
            // and the RiskLevel column gets the sum of Count×RiskLevel. With A (count 3, monetary
            // 10, risk 2) and B (count 1, monetary 5, risk 4), that gives count 4, value 35 and
            // risk 10.
            foreach (PatternSPDDCSet patternSet in patterns.PatternsSP)
            {
                foreach (PatternSPDDC pattern in patternSet.PatternsSP)
                {
                    FileCount += pattern.Count;
                    DataValue += pattern.Count * pattern.Monetary;
                    FileSize += pattern.Count * pattern.RiskLevel;
                    // Names are joined with " ; " and the leading separator is trimmed later, so A
                    // and B give "A ; B".
                    rule = rule + " ; " + pattern.Name;
                    ruleType = ruleType + " ; " + pattern.Count;
                    monetary = monetary + " ; " + pattern.Monetary;
                    riskLevel = riskLevel + " ; " + pattern.RiskLevel;
                    // Template names are split on commas without trimming, so "X, Y" yields " Y",
                    // which counts as distinct from "Y".
                    string[] fileTemplateName = pattern.TemplateNames.Split(',');
                    templatenames.AddRange(fileTemplateName);
                    compliance = compliance + ";" + pattern.TemplateNames;
                }
            }
            distinctTemplateNames.AddRange(templatenames.Distinct());
            // Compliance becomes the distinct template names joined with " ; ", replacing the
            // concatenation built in the loop.
            compliance = string.Join(" ; ", distinctTemplateNames);
            rule = rule.TrimStart(charsToTrim);
            ruleType = ruleType.TrimStart(charsToTrim);
            monetary = monetary.TrimStart(charsToTrim);
            riskLevel = riskLevel.TrimStart(charsToTrim);
            compliance = compliance.TrimStart(charsToTrim);
            // The checksum is the MD5 of the absolute path, and the path's character count is
            // stored beside it. The index on checksum and length narrows the lookup before the
            // full-path comparison.
            string checksum = patterns.AbsolutePath;
            string length = checksum.Length.ToString();
            string val = MD5Hash(checksum);
            if (string.IsNullOrEmpty(val))
            {
                val = GetHashForFIPS(checksum);
            }
            // Cuts the value to 450 characters, a length only the fallback hash can reach.
            if (val.Length > 450)
            {
                val = val.Substring(0, 450);
            }
            try
            {
                // Text values are escaped by doubling single quotes and written as N'' literals;
                // numbers are inserted bare. Placeholder {6} (Confidence) is always an empty
                // string. LastClassifyTime and LastModificationTime are turned into text with the
                // current culture, so SQL Server must accept that culture's date format.
                query = string.Format(@"if exists (select ID from tblOneDriveSensitiveData where AbsolutePathChecksum = N'{20}' and AbsolutePathLength = {21} and AbsolutePath = N'{9}')
                        begin
                            Begin try
    	                        update tblOneDriveSensitiveData set _when = '{0}' , CentralAdminURL = N'{1}', ClassificationType = N'{2}',RiskLevel = {3}, DataOwner =N'{4}',
                                                         InsertionTime = '{5}',Confidence= N'{6}',ProfileId= {7},LastAccessTime= '{8}',AbsolutePath=N'{9}',ListItemName = N'{10}',
                                                         ListItemId = {11} , SiteCollectionURL = N'{12}', WebURL = N'{13}' , ListName = N'{14}' , ObjectType = N'{15}' ,ObjectName = N'{16}' ,MonetaryValue = {17}, 
                                                        Count = {18} ,Compliance = N'{19}' ,AbsolutePathChecksum = N'{20}' ,AbsolutePathLength = {21}
                                                         where AbsolutePathChecksum = N'{20}' and AbsolutePathLength = {21} and AbsolutePath = N'{9}'
                            end try
                            begin catch
                            end catch
                        end
                        else
                        begin 
                            begin try
                                Insert Into [tblOneDriveSensitiveData] (_when, CentralAdminURL, ClassificationType ,RiskLevel, DataOwner,
                                                         InsertionTime,Confidence,ProfileId,LastAccessTime,AbsolutePath,ListItemName,
                                                         ListItemId , SiteCollectionURL, WebURL , ListName , ObjectType ,ObjectName ,MonetaryValue , 
                                                        Count,Compliance ,AbsolutePathChecksum ,AbsolutePathLength)
                                        Values ('{0}' , N'{1}',  N'{2}',{3}, N'{4}', '{5}', N'{6}', {7}, '{8}',N'{9}', N'{10}',  {11} , N'{12}',  N'{13}' ,N'{14}' , N'{15}' , N'{16}' , {17}, 
                                                        {18} , N'{19}' , N'{20}' , {21});
                            end try
                            begin catch
                            end catch
                        end", Convert.ToString(patterns.LastClassifyTime).Replace("'", "''"), patterns.SharePointServer.Replace("'", "''"), rule.Replace("'", "''"), FileSize.ToString(), patterns.DataOwner.ToString().Replace("'", "''"), strTempLastClassifyTime.Replace("'", "''"),
                  "", Convert.ToInt64(patterns.ProfileId), patterns.LastModificationTime.ToString().Replace("'", "''"), patterns.AbsolutePath.ToString().Replace("'", "''"), patterns.ListItemName.ToString().Replace("'", "''"), Convert.ToInt64(patterns.ListItemId), patterns.SiteCollectionURL.Replace("'", "''"), patterns.WebURL.Replace("'", "''"), patterns.ListName.ToString().Replace("'", "''"), patterns.ObjectType.ToString().Replace("'", "''"), patterns.ObjectName.ToString().Replace("'", "''"), DataValue, FileCount, compliance.Replace("'", "''"), val.Replace("'", "''"), length);
                // A formatting exception leaves query empty and skips this semicolon, so an empty
                // string is yielded.
                query = query + ";";
            }
            catch (Exception ex)
            {
            }
            yield return query;
        }

        /// <summary>
        /// Restarts the worker after DoWork returns, unless the run was cancelled or
        /// StopSQLInsertion has cleared the flag. This is how the loop survives an exception that
        /// ended DoWork.
        /// </summary>
        private void _bgWorkerInsertToSql_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (!e.Cancelled)
                {
                    if (m_bIsThreadRunning)
                    {
                        _bgWorkerInsertToSql.RunWorkerAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                objErrorLogOneDrive.WriteErrorLog("RunWorkerCompleted Catch : Error : " + ex.Message, "OneDriveDB_SQLInsertion", 1);
            }
        }
        /// <summary>
        /// Only clears the flag. InsertSuccessSPDataToSQL stops before its next file, and the
        /// worker finishes its current pass and sleep before its loop condition sees the change.
        /// </summary>
        public void StopSQLInsertion()
        {
            try
            {
                m_bIsThreadRunning = false;
            }
            catch (Exception ex)
            {
                objErrorLogOneDrive.WriteErrorLog("Function Name : StopSQLInsertion , Error :" + ex.Message, "OneDriveDB_SQLInsertion", 1);
            }

        }
        private bool CloseSQLConnection(SqlConnection ObjSqlConnection)
        {
            bool bRetVal = true;
            try
            {
                ObjSqlConnection.Close();
                ObjSqlConnection.Dispose();
            }
            catch (Exception ex)
            {
                objErrorLogOneDrive.WriteErrorLog("Function Name : CloseSQLConnection , Error :" + ex.Message, "OneDriveDB_SQLInsertion", 1);
            }
            return bRetVal;
        }

        /// <summary>
        /// Prepares the target database named in m_DBInfo. It connects to the server without a
        /// catalog and creates the database if sys.databases lacks it. It then connects to that
        /// database and creates tblOneDriveSensitiveData, tblODErrorInfo and
        /// SharePointServerDetails when missing, each step in its own try, and finally re-evaluates
        /// the two table flags. It falls back to dbinfo.dat when no server is known.
        /// </summary>
        private void CreateDestinationDB(string m_ProfileName = "")
        {
            try
            {
                if (m_DBInfo == null || m_DBInfo.ServerName == null)
                {
                    ReadDBInfo("");
                }
                if (m_DBInfo != null)
                {
                    try
                    {
                        SqlConnectionStringBuilder sqlMasterBuilder = new SqlConnectionStringBuilder();
                        sqlMasterBuilder.DataSource = m_DBInfo.ServerName;
                        sqlMasterBuilder.IntegratedSecurity = m_DBInfo.WindowsAuthentication;
                        sqlMasterBuilder.UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName;
                        sqlMasterBuilder.Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password;
                        string masterConnectionString = sqlMasterBuilder.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");

                        using (var ObjSqlConnection = new SqlConnection(masterConnectionString.TrimEnd(';') + ";Connection TimeOut=300"))
                        {
                            using (SqlCommand sqlComm = new SqlCommand())
                            {
                                sqlComm.Connection = ObjSqlConnection;
                                sqlComm.CommandTimeout = 180;

                                if (ObjSqlConnection.State != ConnectionState.Open)
                                {
                                    ObjSqlConnection.Open();
                                    // The name goes in as a parameter and QUOTENAME brackets it,
                                    // so CREATE DATABASE receives it as one identifier even when
                                    // it contains spaces or brackets.
                                    sqlComm.CommandText = " IF  NOT EXISTS (SELECT * FROM sys.databases  WHERE name = @dbName)    BEGIN DECLARE @createSql nvarchar(max) = N'CREATE DATABASE ' + QUOTENAME(@dbName); EXEC (@createSql) END ;";
                                    sqlComm.Parameters.AddWithValue("@dbName", m_DBInfo.DatabaseName);
                                    sqlComm.ExecuteNonQuery();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        objErrorLogOneDrive.WriteErrorLog("Function Name : CreateDestinationDB , Error :" + ex.Message, "OneDriveDB_SQLInsertion", 1);
                    }

                    SqlConnectionStringBuilder sqlBuilder = new SqlConnectionStringBuilder();
                    sqlBuilder.DataSource = m_DBInfo.ServerName;
                    sqlBuilder.InitialCatalog = m_DBInfo.DatabaseName;
                    sqlBuilder.IntegratedSecurity = m_DBInfo.WindowsAuthentication;
                    sqlBuilder.UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName;
                    sqlBuilder.Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password;
                    string connectionString = sqlBuilder.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");

                    using (SqlConnection ObjSqlConnection = new SqlConnection(connectionString.TrimEnd(';') + ";Connection TimeOut=300"))
                    {
                        using (SqlCommand sqlComm = new SqlCommand())
                        {
                            sqlComm.Connection = ObjSqlConnection;
                            sqlComm.CommandTimeout = 180;

                            if (ObjSqlConnection.State != ConnectionState.Open)
                            {
                                ObjSqlConnection.Open();
                                string strSQLTableName = "tblOneDriveSensitiveData";
                                try
                                {
                                    // sysobjects with uid = 1 limits the check to objects owned by
                                    // dbo. Id is an identity primary key, and the nonclustered
                                    // index on checksum and length, with AbsolutePath included,
                                    // serves the lookup in GetQuery(pattern).
                                    string strCreatetblOneDriveSensitiveData = "IF NOT EXISTS( SELECT [id] FROM dbo.sysobjects WHERE name = N'" + strSQLTableName + "' AND uid = 1 ) " +
                                        "\r\nBEGIN " +
                                        "\r\nCREATE TABLE [dbo].[" + strSQLTableName + "] ([Id] [int] IDENTITY(1,1) NOT NULL, " +
                                        "\r\n [_When][datetime] NULL," +
                                        "     [CentralAdminURL]  [nvarchar](256) NULL, " +
                                        "     [ClassificationType]  [nvarchar](max) NULL,    [RiskLevel]  [bigint] NOT NULL,    [DataOwner] [nvarchar](256) NULL,    [InsertionTime]  [datetime] NULL, " +
                                        "    [Confidence]  [nvarchar](max) NULL,    [ProfileId] [int] NULL, " +
                                        "\r\n [LastAccessTime]  [datetime] NULL, " +
                                        "    [AbsolutePath]  [nvarchar](max) NULL,    [ListItemName]  [nvarchar](256) NULL,    [ListItemId] [int] NULL, " +
                                        "\r\n [SiteCollectionURL]  [nvarchar](256) NULL,    [WebURL] nvarchar(1024) NULL , " +
                                        "  [ListName] nvarchar(256) NULL , " +
                                        "  [ObjectType] nvarchar(256) NULL , " +
                                        "  [ObjectName] nvarchar(256) NULL , " +
                                        "  [MonetaryValue]  bigint NULL , " +
                                        "   [Count]  [int] NULL,    [Compliance]  [nvarchar](max) NULL,    [AbsolutePathChecksum]  [nvarchar](400) NOT NULL,    [AbsolutePathLength]  [int] NOT NULL , " +
                                        " [ReservedStr1] nvarchar(1024) NULL , " +
                                        "  [ReservedStr2] nvarchar(400) NULL , " +
                                        "  [ReservedInt1] int NULL , " +
                                        "  [ReservedInt2] bigint NULL , " +
                                        "  [ReservedDateTime] datetime NULL , " +
                                        "CONSTRAINT [PK_" + strSQLTableName + "] PRIMARY KEY CLUSTERED " +
                                        "\r\n( " +
                                        "\r\n[Id] ASC " +
                                        "\r\n) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = ON, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) " +
                                        "\r\n) " +
                                        "\r\nCREATE NONCLUSTERED INDEX IX_tblOneDriveSensitiveData_CAURL ON tblOneDriveSensitiveData ([CentralAdminURL]) " +
                                        "\r\nCREATE NONCLUSTERED INDEX IX_tblOneDriveSensitiveData_ObjectName ON tblOneDriveSensitiveData ([ObjectName]) " +
                                        "\r\nCREATE NONCLUSTERED INDEX IX_tblOneDriveSensitiveData_SiteCollection ON tblOneDriveSensitiveData ([SiteCollectionURL]) " +
                                        "\r\nCREATE NONCLUSTERED INDEX IX_tblOneDriveSensitiveData_RiskLevel ON tblOneDriveSensitiveData ([RiskLevel]) " +
                                        "\r\nCREATE NONCLUSTERED INDEX IX_tblOneDriveSensitiveData_MonetaryValue ON tblOneDriveSensitiveData ([MonetaryValue]) " +
                                        "\r\nCREATE NONCLUSTERED INDEX IX_tblOneDriveSensitiveData_ListItemId ON tblOneDriveSensitiveData ([ListItemId]) " +
                                        "\r\nCREATE NONCLUSTERED INDEX IX_tblOneDriveSensitiveData_AbsPathChecksum ON tblOneDriveSensitiveData ([AbsolutePathChecksum] ASC,  [AbsolutePathLength] ASC) INCLUDE(AbsolutePath) " +
                                        "\r\nCREATE NONCLUSTERED INDEX IX_tblOneDriveSensitiveData_ListName ON tblOneDriveSensitiveData ([ListName]) INCLUDE(ClassificationType , Compliance , WebURL) " +
                                        "\r\nEND " +
                                        "\r\n\r\n";
                                    sqlComm.CommandText = strCreatetblOneDriveSensitiveData;
                                    sqlComm.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {

                                }
                                try
                                {
                                    strSQLTableName = "tblODErrorInfo";
                                    // Columns Id through Criticality follow the same order as
                                    // m_ODFailedDataTable, which the position-based bulk copy
                                    // depends on; that copy leaves the reserved columns after them
                                    // NULL.
                                    string strCreatetblODErrorInfo = "IF NOT EXISTS( SELECT [id] FROM dbo.sysobjects WHERE name = N'" + strSQLTableName + "' AND uid = 1 ) " +
                                        "\r\nBEGIN " +
                                        "\r\nCREATE TABLE [" + strSQLTableName + "] ([Id] [int] IDENTITY(1,1) NOT NULL, " +
                                        "\r\n[ProfileId] [int] NULL, " +
                                        "\r\n[CentralAdminURL]  [nvarchar](256) NULL, " +
                                        "    [ClassifierType] [nvarchar](50) NULL, " +
                                        "\r\n[AgentServer] [nvarchar](256) NULL, " +
                                        "\r\n[AbsolutePath] [nvarchar](max) NULL, " +
                                        "\r\n[ListItemName] [nvarchar](256) NULL, " +
                                        "\r\n[ListItemId] [int] NULL, " +
                                        "\r\n[SiteCollectionURL]  [nvarchar](256) NULL, " +
                                        "  [WebURL]  [nvarchar](1024) NULL, " +
                                        "  [ListName]  [nvarchar](256) NULL, " +
                                        "  [ObjectType]  [nvarchar](256) NULL, " +
                                        "  [ObjectName]  [nvarchar](256) NULL, " +
                                        "  [ErrorMessage] [nvarchar](4000) NULL, " +
                                        "\r\n[ErrorTime] [datetime] NULL, " +
                                        "\r\n[Criticality] [nvarchar](50) NULL, " +
                                        "\r\n[ReservedInt1] [int] NULL, " +
                                        "\r\n[ReservedInt2] [int] NULL, " +
                                        "\r\n[ReservedStr1] [nvarchar](2048) NULL, " +
                                        "\r\n[ReservedStr2] [nvarchar](max) NULL, " +
                                        "\r\n[ReservedDateTime] datetime NULL , " +
                                        "CONSTRAINT [PK_" + strSQLTableName + "] PRIMARY KEY CLUSTERED " +
                                        "\r\n( " +
                                        "\r\n[Id] ASC " +
                                        "\r\n) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = ON, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) " +
                                        "\r\n) " +
                                        "\r\nCREATE NONCLUSTERED INDEX IX_tblODErrorInfo_ListItemId ON tblODErrorInfo ([ListItemId])" +
                                        "CREATE NONCLUSTERED INDEX IX_tblOneDriveSensitiveData_SiteCollection ON tblOneDriveSensitiveData ([SiteCollectionURL]) " +
                                        "\r\nCREATE NONCLUSTERED INDEX IX_tblOneDriveSensitiveData_WebURL ON tblOneDriveSensitiveData ([WebURL]) " +
                                        "\r\nCREATE NONCLUSTERED INDEX IX_tblODErrorInfo_ListName ON tblODErrorInfo ([ListName])" +
                                        "END " +
                                        "\r\n\r\n";
                                    sqlComm.CommandText = strCreatetblODErrorInfo;
                                    sqlComm.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {

                                }

                                //SharePointServerDetails
                                try
                                {
                                    strSQLTableName = "SharePointServerDetails";
                                    // The server name is the primary key with IGNORE_DUP_KEY off,
                                    // so inserting a duplicate raises an error;
                                    // InsertSuccessSPDataToSQL guards against that with NOT
                                    // EXISTS.
                                    sqlComm.CommandText = " IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'" + strSQLTableName + "')   begin CREATE TABLE [dbo].[" + strSQLTableName + "]("
                                        + "   [SharePointServer] [nvarchar](1024) NOT NULL,  CONSTRAINT [PK_" + strSQLTableName + "] PRIMARY KEY CLUSTERED ( [SharePointServer] ASC ) "
                                        + "WITH   (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, "
                                        + "IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)   ON [PRIMARY]) ON [PRIMARY] End";
                                    sqlComm.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                }
                            }
                            // Runs even when the creation steps failed, so the flags reflect what
                            // actually exists in this database.
                            m_bIsODSuccessTableExist = CheckTableExistance(ObjSqlConnection, "tblOneDriveSensitiveData");
                            m_bIsODFailedTableExist = CheckTableExistance(ObjSqlConnection, "tblODErrorInfo");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                objErrorLogOneDrive.WriteErrorLog("Function Name : CreateDestinationDB , Error :" + ex.Message, "OneDriveDB_SQLInsertion", 1);
            }

        }
    }
}
