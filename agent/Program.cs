/*
 * Command-line entry point that runs one of three jobs and returns 0 on success or 1 otherwise.
 * "reclassify" and "declassify" read a serialized list of requested objects and every profile from
 * the Profiles folder, then pass both to ODREDEClassification. "load" starts the cache-to-database
 * loader, either for all data or for one named profile, and stops it when Enter is pressed. Any
 * failure, or arguments matching no job, prints the error and then the usage text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using OneDriveClassifier;
using XMLManager;

namespace OneDriveAgent
{
    /// <summary>
    /// The start: hands the library its work as the product's agent would.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                if (args.Length == 2 && (args[0] == "reclassify" || args[0] == "declassify"))
                {
                    List<ODDeclassification> listRequests;
                    using (FileStream stream = File.OpenRead(args[1]))
                    {
                        // The file must hold an XML-serialized List<ODDeclassification>. A missing
                        // or malformed file throws here, before any profile is read.
                        listRequests = (List<ODDeclassification>)new XmlSerializer(typeof(List<ODDeclassification>)).Deserialize(stream);
                    }
                    List<Profile> listProfiles = ReadProfiles();
                    // The Lazy only hands over the list that was already read. A profile that
                    // fails to parse therefore aborts the run before any request is processed.
                    Lazy<List<Profile>> lazyProfiles = new Lazy<List<Profile>>(() => listProfiles);
                    ODREDEClassification objClassification = new ODREDEClassification();
                    if (args[0] == "reclassify")
                    {
                        objClassification.ClassifySelectedOD(listRequests, lazyProfiles);
                    }
                    else
                    {
                        objClassification.DeClassifyOD(listRequests, lazyProfiles);
                    }
                    return 0;
                }
                if (args.Length >= 1 && args.Length <= 2 && args[0] == "load")
                {
                    OneDriveSQLInsertion objInsertion;
                    if (args.Length == 1)
                    {
                        objInsertion = new OneDriveSQLInsertion();
                    }
                    else
                    {
                        // Names are compared exactly and case-sensitively. When several files
                        // share a name, the first one in GetFiles order wins.
                        Profile objProfile = ReadProfiles().FirstOrDefault(profile => profile.Name == args[1]);
                        if (objProfile == null)
                        {
                            throw new ArgumentException("No profile named " + args[1] + " in Profiles.");
                        }
                        objInsertion = new OneDriveSQLInsertion(objProfile);
                    }
                    Console.WriteLine("Loading the cache into the central database; press Enter to stop.");
                    // This blocks until a line is read. If input is redirected and ends, ReadLine
                    // returns at once and the loader is stopped immediately.
                    Console.ReadLine();
                    objInsertion.StopSQLInsertion();
                    return 0;
                }
            }
            catch (Exception ex)
            {
                // After the message, control falls through to the usage text, so any failure exits
                // with 1.
                Console.Error.WriteLine(ex.Message);
            }
            Console.Error.WriteLine("Usage: OneDriveAgent.exe reclassify <requests.xml>");
            Console.Error.WriteLine("       OneDriveAgent.exe declassify <requests.xml>");
            Console.Error.WriteLine("       OneDriveAgent.exe load [profile name]");
            return 1;
        }

        private static List<Profile> ReadProfiles()
        {
            string strProfilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Profiles");
            // Throws if the Profiles folder is missing. One unparsable .xml file fails the whole
            // read, and with it every job that needs profiles.
            return Directory.GetFiles(strProfilePath, "*.xml").Select(file => (Profile)XMLParser.ParseXML(file, typeof(Profile))).ToList();
        }
    }
}
