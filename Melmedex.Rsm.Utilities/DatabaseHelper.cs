/*
 * Checks that an XML document is a job-manager database whose format is no newer than the running
 * version, and returns the loaded document. The path overload opens the file read-only, letting
 * others read it, and defers to the stream overload. The stream overload requires a JOBMANAGER
 * root element and then compares versions.
 */
using System;
using System.Xml;
using System.IO;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Utilities
{
    public static class DatabaseHelper
    {
        #region Operations
        public static XmlDocument ValidateRSMDatabase(string path)
        {
            using (FileStream fstm = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return ValidateRSMDatabase(fstm);
            }
        }

        public static XmlDocument ValidateRSMDatabase(Stream stream)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(stream);

            // A path without a slash is evaluated from the document node, so only a root element
            // named JOBMANAGER matches, not a nested one.
            XmlNode node = doc.SelectSingleNode("JOBMANAGER");
            if (node == null)
            {
                throw new Exception(Message.Format("Invalid RSM configuration database. Missing JOBMANAGER node."));
            }            
            CheckVersion(node);
            return doc;
        }
        #endregion

        #region Helper functions
        private static double CheckVersion(XmlNode jm)
        {
            XmlAttribute v = jm.Attributes["version"];
            double parsed;
            double.TryParse(
                ApplicationConfiguration.VersionInfo.DottedVersionString, out parsed);

            double result = parsed;
            // A missing version attribute is accepted and yields the running version. For example,
            // with a running version of 2.0, an attribute of 2.5 throws, while 1.5 returns 1.5.
            if (v != null)
            {
                double.TryParse(v.InnerText, out result);
                if (result > parsed)
                {
                    throw new Exception(Message.Format("Attempt to load future version format"));
                }
            }
            return result;
        }
        #endregion
    }
}
