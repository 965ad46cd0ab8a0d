/*
 * Appends timestamped error lines to per-profile text files in a Logs folder under the application
 * path, but only when a switch folder for the chosen log kind exists, and then deletes any log
 * there over 3 MB. Exceptions raised while writing are caught and ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace OneDriveClassifier
{
    public class ErrorLogOneDrive
    {
        public string m_ProfileName = string.Empty;
        public ErrorLogOneDrive()
        {
        }
        public ErrorLogOneDrive(string strProfileName)
        {
            m_ProfileName = strProfileName;
        }
        /// <summary>
        /// Takes the entry assembly's file path, then its parent directory and that directory's
        /// parent; Logs and the switch folders are resolved under the result.
        /// </summary>
        public static string ExecutionPath
        {
            get
            {
                string strEntry = Assembly.GetEntryAssembly().Location;
                string strPath = strEntry.TrimEnd('\\');
                DirectoryInfo dirInfo = Directory.GetParent(strPath.EndsWith("\\") ? strPath : strPath + "\\");
                string strFolderPath = dirInfo.Parent.FullName;
                return strFolderPath;
            }
        }
        public void WriteErrorLog(string Error, string strProfileName, int ilogId)
        {
            try
            {
                string filename = string.Empty;
                string SvcPath = string.Empty;
                string strSwitchFolder = string.Empty;
                // Id 0 writes OneDrive_log_<profile>.txt gated by AddOneDriveLog, and id 1 writes
                // <profile>.txt gated by AddOneDriveDBLog; other ids leave the switch path empty,
                // so Directory.Exists fails and nothing is written.
                if (ilogId == 0)
                {
                    filename = "OneDrive_log_";
                    SvcPath = ExecutionPath;
                    strSwitchFolder = SvcPath.TrimEnd('\\') + "\\" + "AddOneDriveLog";
                }
                if (ilogId == 1)
                {
                    filename = string.Empty;
                    SvcPath = ExecutionPath;
                    strSwitchFolder = SvcPath.TrimEnd('\\') + "\\" + "AddOneDriveDBLog";
                }

                if (Directory.Exists(strSwitchFolder))
                {

                    string lDestinationFile = ExecutionPath + @"\Logs\" + filename + strProfileName + ".txt";
                    System.IO.File.AppendAllText(lDestinationFile, DateTime.Now.ToString() + "      " + Error + Environment.NewLine);
                    // Every .txt in Logs is checked, including the one just appended, so a log
                    // passing 3 MB is removed and starts afresh on the next write.
                    IEnumerable<string> allFiles = System.IO.Directory.EnumerateFiles(ExecutionPath + @"\Logs", "*.txt");
                    foreach (var currentFile in allFiles)
                    {

                        if (File.Exists(currentFile))
                        {
                            if (GetFileSizeInMB(currentFile) > 3)
                            {
                                File.Delete(currentFile);

                            }
                        }

                    }

                }

            }
            catch (Exception ex)
            {
            }
        }

        private double GetFileSizeInMB(string str_FilePath)
        {
            double dblFileSize = 0.0;
            try
            {
                FileInfo objFileInfo = new FileInfo(str_FilePath);

                long lngBytes = objFileInfo.Length;
                // For example, 3,670,016 bytes / 1024 / 1024 = 3.5; a failed lookup returns 0, so
                // that file is kept.
                dblFileSize = (((lngBytes / 1024f) / 1024f));
            }
            catch (Exception)
            {
            }

            return dblFileSize;
        }
    }
}
