using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.SharePoint.Client;
using SqlServerStandIn;
using XMLManager;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OneDriveClassifier.Tests
{
    /// <summary>
    /// Runs a test against a site file of the SharePoint stand-in and an in-process SQL Server
    /// stand-in, both in a work folder of its own; removes the folders it added beside the assembly.
    /// </summary>
    public abstract class StandInTest : IDisposable
    {
        protected const string SiteUrl = "https://contoso-my.sharepoint.com/personal/alice_contoso_com";
        protected const string DocumentsUrl = "/personal/alice_contoso_com/Documents/";
        protected const string DatabaseName = "OneDriveCentral";
        protected const string CreditCardText = "Card 4111 1111 1111 1111, exp 12/29.";
        protected readonly string BinPath = Path.GetDirectoryName(typeof(ODREDEClassification).Assembly.Location);
        /// <summary>
        /// A new GUID per instance keeps each test's sites and sql folders apart.
        /// </summary>
        protected readonly string WorkPath = Path.Combine(Path.GetTempPath(), "onedrive-tests-" + Guid.NewGuid().ToString("N"));
        protected readonly StandInServer SqlServer;
        protected readonly int SqlPort;
        private readonly List<string> m_AddedFolders;

        protected StandInTest()
        {
            // Only folders missing at this point are recorded, so Dispose leaves folders that were
            // already there.
            m_AddedFolders = new[] { "DDCModule", "Profiles", "Logs" }.Select(name => Path.Combine(BinPath, name)).Where(path => !Directory.Exists(path)).ToList();
            Directory.CreateDirectory(Path.Combine(WorkPath, "sites"));
            Environment.SetEnvironmentVariable("SHAREPOINT_STANDIN", Path.Combine(WorkPath, "sites"));
            SqlServer = new StandInServer(Path.Combine(WorkPath, "sql"));
            // NewProfile puts the returned port into the connection markup.
            SqlPort = SqlServer.Start(0);
        }

        public void Dispose()
        {
            SqlServer.Dispose();
            // Where(Directory.Exists) skips recorded folders that the test never created.
            foreach (string strFolder in m_AddedFolders.Where(Directory.Exists))
            {
                Directory.Delete(strFolder, true);
            }
            Directory.Delete(WorkPath, true);
        }

        /// <summary>
        /// Writes the site with a Documents list of the given items; withTagColumns gives the root
        /// web and the list the LSTag1..LSTag4 columns.
        /// </summary>
        protected void WriteSite(bool withTagColumns, params string[] items)
        {
            // The same field markup is written under both the web and the Documents list, so
            // either both carry LSTag1 to LSTag4 or neither does.
            string strFields = withTagColumns ? string.Concat(Enumerable.Range(1, 4).Select(i => "<Field InternalName='LSTag" + i + "' />")) : "";
            System.IO.File.WriteAllText(Path.Combine(WorkPath, "sites", "site.xml"),
                "<Site Url='" + SiteUrl + "'><Web Id='3f6c2a4e-8b1d-4c7a-9e2f-5a1b0c9d8e71' ServerRelativeUrl='/personal/alice_contoso_com' Title='Alice'>"
                + strFields + "<List Title='Documents'>" + strFields + string.Concat(items) + "</List></Web></Site>");
        }

        protected static string Item(int id, string name, string content, params string[] tagValues)
        {
            // Tag values map by position. For example, Item(1, "a.txt", "x", "A", "B") sets LSTag1
            // to A and LSTag2 to B.
            string strValues = string.Concat(tagValues.Select((value, i) => "<Value Name='LSTag" + (i + 1) + "'>" + value + "</Value>"));
            return "<Item Id='" + id + "' FileRef='" + DocumentsUrl + name + "' Modified='2024-01-02T03:04:05' Editor='i:0#.f|membership|alice@contoso.com'>"
                + strValues + "<Content>" + content + "</Content></Item>";
        }

        protected ListItem ReadItem(int id)
        {
            // A separate context reads the item as the site holds it after the code under test has
            // run.
            using (ClientContext context = new ClientContext(SiteUrl))
            {
                ListItem objItem = context.Web.Lists.GetByTitle("Documents").GetItemById(id);
                context.Load(objItem);
                context.ExecuteQuery();
                return objItem;
            }
        }

        /// <summary>
        /// Credit Card Number in template PCI DSS and US SSN in template PII; the database markup
        /// points at this test's SQL stand-in.
        /// </summary>
        protected Profile NewProfile(string name, int id = 1)
        {
            // ProfileID defaults to 1, which matches the "1" that Request passes as ProfileId. The
            // checksum "5F3A9C" is the value the reclassify test expects in LSTag2. The mask
            // starts as include ".txt" with OCR off.
            return new Profile
            {
                ProfileID = id,
                Name = name,
                ProfileChecksum = "5F3A9C",
                DBConnectionString = "<s>127.0.0.1," + SqlPort + "</s><d>" + DatabaseName + "</d><u>sa</u><p>" + SysazoEncryption.EncryptString("standin") + "</p><w>0</w>",
                Dataset = new Dataset
                {
                    Component = "OneDrive for Business",
                    Username = "admin@contoso.onmicrosoft.com",
                    Password = SysazoEncryption.EncryptString("Passw0rd!"),
                    Sharefolders = new List<Sharefolder> { new Sharefolder { FolderPath = SiteUrl, SiteCollectionSelected = 1, Server = "https://contoso-admin.sharepoint.com" } }
                },
                FileMask = new FileMask { Mode = "Include Selected", OCREnabled = 0, Masks = new Masks { FileTypes = new List<string> { ".txt" } } },
                Templates = new Templates
                {
                    TemplateList = new List<Template>
                    {
                        NewTemplate("PCI DSS", new Pattern { Name = "Credit Card Number", Regex = @"\b(?:\d{4}[ -]?){3}\d{4}\b", RiskLevel = 5, Monetary = 150, Confidence = "High" }),
                        NewTemplate("PII", new Pattern { Name = "US SSN", Regex = @"\b\d{3}-\d{2}-\d{4}\b", RiskLevel = 4, Monetary = 100, Confidence = "High" })
                    }
                }
            };
        }

        private static Template NewTemplate(string name, Pattern pattern)
        {
            return new Template { Name = name, Tags = new Tags { TagList = new List<Tag> { new Tag { Patterns = new Patterns { PatternList = new List<Pattern> { pattern } } } } } };
        }

        protected void SaveProfile(Profile objProfile)
        {
            Directory.CreateDirectory(Path.Combine(BinPath, "Profiles"));
            // The file is named after the profile, and File.Create overwrites an existing one. The
            // Profiles folder may be one that Dispose later removes.
            using (FileStream stream = System.IO.File.Create(Path.Combine(BinPath, "Profiles", objProfile.Name + ".xml")))
            {
                new XmlSerializer(typeof(Profile)).Serialize(stream, objProfile);
            }
        }

        protected static ODDeclassification Request(int id, string name, string contentType = null, string profileId = "1")
        {
            return new ODDeclassification
            {
                ProfileId = profileId,
                CentralAdminURL = "https://contoso-admin.sharepoint.com",
                SiteCollectionURL = SiteUrl,
                WebURL = "/personal/alice_contoso_com",
                ListName = "Documents",
                ListItemId = id,
                ListItemName = name,
                AbsolutePath = "https://contoso-my.sharepoint.com" + DocumentsUrl + name,
                ObjectName = name,
                ObjectType = "File",
                ContentType = contentType
            };
        }

        protected static Lazy<List<Profile>> Profiles(params Profile[] profiles)
        {
            // The list is built on the first access to Value.
            return new Lazy<List<Profile>>(() => profiles.ToList());
        }

        protected string Journal()
        {
            string strPath = SqlServer.JournalPath(DatabaseName);
            // A missing journal reads as empty, so DoesNotContain checks pass when nothing was
            // written.
            return System.IO.File.Exists(strPath) ? System.IO.File.ReadAllText(strPath) : string.Empty;
        }

        protected string CachePath(params string[] parts)
        {
            // For example, CachePath("TempFileServer", "Reclassify", "Success") gives
            // BinPath\DDCModule\OneDrCache\TempFileServer\Reclassify\Success.
            return Path.Combine(new[] { BinPath, "DDCModule", "OneDrCache" }.Concat(parts).ToArray());
        }
    }
}
