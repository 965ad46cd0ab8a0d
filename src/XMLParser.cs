using System;
using System.IO;
using System.Xml.Serialization;

namespace XMLManager
{
    public static class XMLParser
    {
        /// <summary>
        /// Reads the XML file into an object of the given type. Failures throw to the caller.
        /// </summary>
        public static object ParseXML(string strFilePath, Type objType)
        {
            XmlSerializer serializer = new XmlSerializer(objType);
            using (FileStream stream = File.OpenRead(strFilePath))
            {
                return serializer.Deserialize(stream);
            }
        }
    }
}
