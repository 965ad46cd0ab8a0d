/*
 * Writes record strings as uniquely named files under a per-profile cache folder next to the
 * executing assembly. Success data is wrapped in a <TV> root, while failed data is written as
 * given. A write failure is logged through ErrorLogOneDrive and reported as false rather than
 * thrown.
 */
using System;
using System.IO;
using System.Reflection;
using OneDriveClassifier;

namespace DAL
{
    /// <summary>
    /// Writes the classification records to the cache, DDCModule\OneDrCache\&lt;profile&gt;\Success
    /// and \Failed beside the assembly, for the database loader.
    /// </summary>
    public static class OneDriveDbManager
    {
        /// <summary>
        /// A success file is one &lt;TV&gt; document, since the loader deserializes it whole.
        /// </summary>
        public static bool LoadOneDriveSuccessDataIntoFile(string strData, string strProfileName, string strExtension)
        {
            return WriteCacheFile("<TV>" + strData + "</TV>", strProfileName, "Success", strExtension);
        }

        public static bool LoadOneDriveFailedDataIntoFile(string strData, string strProfileName, string strExtension)
        {
            return WriteCacheFile(strData, strProfileName, "Failed", strExtension);
        }

        private static bool WriteCacheFile(string strData, string strProfileName, string strFolder, string strExtension)
        {
            try
            {
                string strDllFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // For example, profile "HR" gives <assembly
                // folder>\DDCModule\OneDrCache\HR\Success.
                string strCachePath = strDllFolderPath.TrimEnd('\\') + "\\DDCModule\\OneDrCache\\" + strProfileName + "\\" + strFolder;
                if (!Directory.Exists(strCachePath))
                {
                    Directory.CreateDirectory(strCachePath);
                }
                // Ticks followed by a GUID keep names unique even when two files are written in
                // the same tick. Ticks give a time order when files are sorted by name.
                File.WriteAllText(strCachePath + "\\" + DateTime.Now.Ticks.ToString() + "_" + Guid.NewGuid().ToString("N") + strExtension, strData);
                return true;
            }
            catch (Exception ex)
            {
                // A failed file is not retried; its data is lost apart from this log entry.
                new ErrorLogOneDrive(strProfileName).WriteErrorLog("Function Name : WriteCacheFile , Error :" + ex.Message, strProfileName, 0);
                return false;
            }
        }
    }
}
