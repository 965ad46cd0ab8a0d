using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Threading;
using XMLManager;
using Xunit;

namespace OneDriveClassifier.Tests
{
    public class LoaderTests : StandInTest
    {
        private const string PaymentUrl = "https://contoso-my.sharepoint.com/personal/alice_contoso_com/Documents/Payment.txt";
        private const string BrokenUrl = "https://contoso-my.sharepoint.com/personal/alice_contoso_com/Documents/Broken.txt";
        /// <summary>
        /// A successfully classified file, wrapped in TV, whose record must end up as an insert
        /// into tblOneDriveSensitiveData along with a row for its server.
        /// </summary>
        private const string SuccessRecord = "<TV><pfs><pi>1</pi><as>agent</as><ap>" + PaymentUrl + "</ap><lin>Payment.txt</lin><lii>1</lii><scu>" + SiteUrl
            + "</scu><wu>/personal/alice_contoso_com</wu><ln>Documents</ln><obt>File</obt><obn>Payment.txt</obn><srv>https://contoso-admin.sharepoint.com</srv>"
            + "<lct>2026-01-02 03:04:05</lct><do>NA</do><lmt>2024-01-02 03:04:05</lmt>"
            + "<ps><p><n>Credit Card Number</n><rl>5</rl><c>2</c><cn>High</cn><mv>150</mv><t>PCI DSS</t></p></ps></pfs></TV>";
        /// <summary>
        /// A file whose classification failed: a bare pfs element holding an error message and
        /// error time, which must reach tblODErrorInfo by bulk load.
        /// </summary>
        private const string FailedRecord = "<pfs><pi>1</pi><ct>RCOD</ct><as>agent</as><ap>" + BrokenUrl + "</ap><lin>Broken.txt</lin><lii>7</lii><scu>" + SiteUrl
            + "</scu><wu>/personal/alice_contoso_com</wu><ln>Documents</ln><obt>File</obt><obn>Broken.txt</obn><em>Could not classify: denied</em>"
            + "<et>2026-01-02 03:04:05</et><cri>Low</cri><srv>https://contoso-admin.sharepoint.com</srv></pfs>";

        private static string WriteCacheFile(string strPath, string strText)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(strPath));
            System.IO.File.WriteAllText(strPath, strText);
            return strPath;
        }

        /// <summary>
        /// Polls every 200 ms for up to 40 s, then evaluates the condition once more. A condition
        /// that turns true just at the deadline therefore still passes.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            Stopwatch objWatch = Stopwatch.StartNew();
            while (!condition() && objWatch.Elapsed < TimeSpan.FromSeconds(40))
            {
                Thread.Sleep(200);
            }
            return condition();
        }

        [Fact]
        public void ServiceModeLoadsTheCacheIntoTheDatabaseUntilStopped()
        {
            SaveProfile(NewProfile("Loader"));
            string strSuccess = WriteCacheFile(CachePath("TempFileServer", "Loader", "Success", "1.tmp"), SuccessRecord);
            string strFailed = WriteCacheFile(CachePath("TempFileServer", "Loader", "Failed", "2.txt"), FailedRecord);

            OneDriveSQLInsertion objInsertion = new OneDriveSQLInsertion();
            // The constructor alone starts loading, since the files vanish without any further
            // call; stopping in finally keeps a failed wait from leaving the loader running into
            // later tests.
            try
            {
                Assert.True(WaitFor(() => !System.IO.File.Exists(strSuccess) && !System.IO.File.Exists(strFailed)));
            }
            finally
            {
                objInsertion.StopSQLInsertion();
            }

            string strJournal = Journal();
            Assert.Contains("CREATE TABLE [dbo].[tblOneDriveSensitiveData]", strJournal);
            Assert.Contains("CREATE TABLE [tblODErrorInfo]", strJournal);
            Assert.Contains("Insert Into [tblOneDriveSensitiveData]", strJournal);
            Assert.Contains("AbsolutePath = N'" + PaymentUrl + "'", strJournal);
            Assert.Contains("insert into SharePointServerDetails([SharePointServer]) Values(@server)", strJournal);
            Assert.Contains("@server = https://contoso-admin.sharepoint.com", strJournal);
            Assert.Matches("=== BULK tblODErrorInfo: .*" + BrokenUrl, strJournal);

            // Once the loader is stopped, a success file written again must still be there three
            // seconds later, showing the loader no longer picks up files.
            Thread.Sleep(2500);
            WriteCacheFile(strSuccess, SuccessRecord);
            Thread.Sleep(3000);
            Assert.True(System.IO.File.Exists(strSuccess));
        }

        [Fact]
        public void ProfileModeLoadsItsOwnCacheFolderOnceTheTablesExist()
        {
            using (SqlConnection connection = new SqlConnection("Data Source=127.0.0.1," + SqlPort + ";Initial Catalog=" + DatabaseName + ";User ID=sa;Password=standin"))
            {
                connection.Open();
                new SqlCommand("CREATE TABLE tblOneDriveSensitiveData ([Id] [int] NULL) CREATE TABLE tblODErrorInfo ([Id] [int] NULL) "
                    + "CREATE TABLE SharePointServerDetails ([SharePointServer] [nvarchar](1024) NULL)", connection).ExecuteNonQuery();
            }
            Profile objProfile = NewProfile("LoaderProfile");
            // The cache path here has no TempFileServer segment and is named after the profile, so
            // it is separate from the folder the service mode reads.
            string strSuccess = WriteCacheFile(CachePath("LoaderProfile", "Success", "1.tmp"), SuccessRecord);

            OneDriveSQLInsertion objInsertion = new OneDriveSQLInsertion(objProfile);
            try
            {
                Assert.True(WaitFor(() => !System.IO.File.Exists(strSuccess)));
            }
            finally
            {
                objInsertion.StopSQLInsertion();
            }
            Assert.Contains("AbsolutePath = N'" + PaymentUrl + "'", Journal());
        }
    }
}
