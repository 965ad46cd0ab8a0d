using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using XMLManager;

namespace DDEngine
{
    /// <summary>
    /// Finds the profile's patterns in a text: each pattern's regular expression is counted, and
    /// a pattern found at least once is reported with its risk level, monetary value, confidence
    /// and the names of the templates that hold it.
    /// </summary>
    public class DataDiscovery : IDisposable
    {
        private Profile m_ObjProfile;

        public DataDiscovery(Profile objProfile)
        {
            m_ObjProfile = objProfile;
        }

        /// <summary>
        /// Keyed by pattern name. A pattern named in several templates is counted once, and its
        /// TemplateNames lists those templates comma-separated.
        /// </summary>
        public Dictionary<string, PatternElement> DiscoverPatterns(string strText)
        {
            Dictionary<string, PatternElement> dictPatterns = new Dictionary<string, PatternElement>();
            foreach (Template objTemplate in m_ObjProfile.Templates.TemplateList)
            {
                foreach (Tag objTag in objTemplate.Tags.TagList)
                {
                    foreach (Pattern objPattern in objTag.Patterns.PatternList)
                    {
                        PatternElement objFound;
                        if (dictPatterns.TryGetValue(objPattern.Name, out objFound))
                        {
                            if (!("," + objFound.TemplateNames + ",").Contains("," + objTemplate.Name + ","))
                            {
                                objFound.TemplateNames += "," + objTemplate.Name;
                            }
                            continue;
                        }
                        int nCount = Regex.Matches(strText, objPattern.Regex).Count;
                        if (nCount > 0)
                        {
                            dictPatterns.Add(objPattern.Name, new PatternElement
                            {
                                RiskLevel = objPattern.RiskLevel,
                                Confidence = objPattern.Confidence,
                                count = nCount,
                                Monetary = objPattern.Monetary,
                                TemplateNames = objTemplate.Name
                            });
                        }
                    }
                }
            }
            return dictPatterns;
        }

        public void Dispose()
        {
            m_ObjProfile = null;
        }
    }
}
