using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Xml;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Unix;

namespace Melmedex.Rsm.StorageManagement
{
    /// <summary>Persistent info on what files have been uploaded (overwritten)
    ///          to a particular directory, and their attributes (timestamps and sizes).</summary>
    public class UploadFileInfo
    {
        /// <summary>Name to use when saving the object to / reading the object from a file system.</summary>
        public const string FileName = "UploadFileInfo.rsmxml";

        private const string TopLevelTag = "UploadFileInfo";

        private readonly string _baseDirectory;
        private readonly List<BasicFileInfo> _files = new List<BasicFileInfo>();

        /// <summary>Constructor.</summary>
        /// <param name="baseDirectory">Base directory name containing the files.</param>
        /// <param name="captureCurrentContents">Whether to initialize the file list with files
        /// already in the directory (useful when uploading a directory for the first time).</param>
        public UploadFileInfo(string baseDirectory, bool captureCurrentContents)
        {
            // An empty string is rejected as well, yet the exception is still
            // ArgumentNullException.
            if (string.IsNullOrEmpty(baseDirectory))
            {
                throw new ArgumentNullException("baseDirectory");
            }

            _baseDirectory = baseDirectory;

            if (captureCurrentContents)
            {
                // This scans all subdirectories, so an existing UploadFileInfo.rsmxml is listed
                // too.
                CaptureCurrentContents();
            }
        }

        /// <summary>Instantiates an UploadFileInfo object for the given directory,
        /// with an empty file list.</summary>
        /// <param name="baseDirectory">Directory containing the UploadFileInfo on disk.</param>
        internal UploadFileInfo(string baseDirectory)
           : this(baseDirectory, false)
        {
        }

        /// <summary>Gets read-only collection of BasicFileInfo objects representing uploaded (created or
        ///          overwritten) files in the directory.</summary>
        public ReadOnlyCollection<BasicFileInfo> BasicFileInfos => _files.AsReadOnly();

        /// <summary>Add a BasicFileInfo object to the list of file info describing files uploaded
        ///          (created or overwritten) to the directory.</summary>
        /// <param name="fileInfo">BasicFileInfo object describing the file.</param>
        internal void AddFile(BasicFileInfo fileInfo)
        {
            _files.Add(fileInfo);
        }

        /// <summary>Tells whether the list contains a BasicFileInfo object describing an uploaded
        ///          (created or overwritten) file.</summary>
        /// <param name="fileInfo">BasicFileInfo object upon which to search.</param>
        /// <returns>True if the list contains the BasicFileInfo object.</returns>
        internal bool ContainsFile(BasicFileInfo fileInfo)
        {
            // List.Contains uses BasicFileInfo's Equals, so what counts as a match depends on that
            // type.
            return _files.Contains(fileInfo);
        }

        /// <summary>Remove the UploadFileInfo.rsmxml file from the base directory.</summary>
        public void DeleteFile()
        {
            string filePath = UnixPath.Combine(_baseDirectory, FileName);
            File.Delete(filePath);
        }

        /// <summary>Save the contents of this object to an XML file in the base directory.</summary>
        public void Save()
        {
            string filePath = UnixPath.Combine(_baseDirectory, FileName);

            FileStream fs = null;

            try
            {
                // FileMode.Create truncates any existing file, and FileShare.None keeps other
                // readers out while it is written.
                fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
                ToXmlStream(fs);

            }
            catch (Exception e)
            {
                LogService.Log(LogLevel.Error, "Exception saving object {0}: {1}", GetType(), e.Message);
                LogService.Log(LogLevel.Error, e.StackTrace);
                // A bare throw rethrows after logging and keeps the original stack trace.
                throw;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }
        }

        /// <summary>(Re)loads the contents of this object with the contents of an on-disk XML file
        ///          in the base directory.  Does nothing if the file does not exist.</summary>
        /// <exception cref="InvalidOperationException">File list already contains entries.</exception>
        public void Load()
        {
            string filePath = UnixPath.Combine(_baseDirectory, FileName);

            // A missing file returns before the non-empty check, so Load on a populated list then
            // does nothing and does not throw.
            if (!File.Exists(filePath))
            {
                return;
            }

            // Loading into a non-empty list would duplicate entries, because parsed entries are
            // appended rather than replacing the list.
            if (_files.Count > 0)
            {
                throw new InvalidOperationException("List already contains uploaded files.");
            }

            FileStream fs = null;

            try
            {
                fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                // A null resolver stops the document from fetching external DTDs or entities.
                var doc = new XmlDocument { XmlResolver = null };
                doc.Load(fs);
                // The path is relative to the document node, so it matches only a root element
                // named UploadFileInfo.
                XmlNode node = doc.SelectSingleNode(TopLevelTag);
                if (node == null)
                {
                    throw new XmlException("UploadFileInfo tag not found");
                }
                FromTopLevelXmlNode(node);
            }
            catch (Exception e)
            {
                LogService.Log(LogLevel.Error, "Exception loading object {0}: {1}", GetType(), e.Message);
                LogService.Log(LogLevel.Error, e.StackTrace);
                throw;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }

            // Add an entry for the UploadFileInfo.rsmxml file, which we would have skipped otherwise
            var fileInfo = new FileInfo(filePath);
            _files.Add(new BasicFileInfo(FileName, fileInfo.LastWriteTimeUtc, fileInfo.Length));
        }

        /// <summary>Gets the file attribs for all things in the directory
        ///          and adds them to the list.</summary>
        private void CaptureCurrentContents()
        {
            // Paths come back absolute and are stored relative to the base directory.
            var files = Directory.GetFiles(_baseDirectory, "*", SearchOption.AllDirectories);

            foreach (var filePath in files)
            {
                var relPath = PathHelper.StripOffBaseDirectory(_baseDirectory, filePath);

                var fileInfo = new FileInfo(filePath);
                AddFile(new BasicFileInfo(relPath, fileInfo.LastWriteTimeUtc, fileInfo.Length));
            }
        }

        /// <summary>
        /// Reads an XmlNode and populates class fields
        /// </summary>
        /// <param name="topNode">
        /// XmlNode of the object, and its subfields, whose structure is encoded in
        /// a string that was generated by ToXmlWriter.
        /// </param>
        private void FromTopLevelXmlNode(XmlNode topNode)
        {
            if (topNode.Name != TopLevelTag)
            {
                throw new XmlException("Invalid top level tag.  Expected UploadFileInfo");
            }

            // The version attribute is not checked, and only direct basicFileInfo children are
            // read.
            XmlNodeList nodes = topNode.SelectNodes("basicFileInfo");
            if (nodes == null)
            {
                return;
            }

            foreach (XmlNode node in nodes)
            {
                if (node.Attributes == null)
                {
                    throw new XmlException("basicFileInfo node has no Attributes");
                }

                XmlAttribute fileSizeAttrib = node.Attributes["fileSize"];
                if (fileSizeAttrib == null)
                {
                    throw new XmlException("missing fileSize attribute");
                }

                XmlAttribute modTimeAttrib = node.Attributes["lastModifiedTime"];
                if (modTimeAttrib == null)
                {
                    throw new XmlException("missing lastModifiedTime attribute");
                }

                // The value is a tick count of 100 ns units, so one second is 10,000,000. The
                // resulting DateTime has Kind Unspecified even though Save writes ticks taken from
                // LastWriteTimeUtc. A malformed number throws, and Load logs and rethrows it.
                var modTime = new DateTime(long.Parse(modTimeAttrib.InnerText, CultureInfo.InvariantCulture));
                // The element text is the relative file path written by ToXmlWriter.
                _files.Add(new BasicFileInfo(node.InnerText, modTime, Convert.ToInt64(fileSizeAttrib.InnerText, CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// Write out the contents of this object to the specified file stream.
        /// </summary>
        /// <param name="fs">Stream to which this object is to be written</param>
        private void ToXmlStream(FileStream fs)
        {
            var xml = new XmlTextWriter(fs, System.Text.Encoding.UTF8)
            {
                Formatting = Formatting.Indented,
                Indentation = 4,
                IndentChar = ' '
            };

            xml.WriteStartDocument();
            ToXmlWriter(xml);
            xml.WriteEndDocument();

            // Closing the writer flushes it and also closes fs. The later fs.Close in Save then
            // acts on an already closed stream.
            xml.Close();
        }

        /// <summary>
        /// Write the contents of this object to an XML tag on the specified
        /// XmlTextWriter. 
        /// </summary>
        /// <param name="xml">XmlTextWriter to populate</param>
        private void ToXmlWriter(XmlTextWriter xml)
        {
            xml.WriteStartElement(TopLevelTag);
            // Load never reads this version value.
            xml.WriteAttributeString("version", "1");

            foreach (BasicFileInfo info in _files)
            {
                // The tracking file is never persisted. Load appends it afterwards using its
                // current size and timestamp on disk.
                if (info.FileName == FileName) // Don't grab the UploadFileInfo.rsmxml file itself
                {
                    continue;
                }
                xml.WriteStartElement("basicFileInfo");
                // Invariant culture here must match the parsing in FromTopLevelXmlNode, or the
                // saved values will not round-trip.
                xml.WriteAttributeString("lastModifiedTime", info.LastModifiedTime.Ticks.ToString(CultureInfo.InvariantCulture));
                xml.WriteAttributeString("fileSize", info.FileSizeInBytes.ToString(CultureInfo.InvariantCulture));
                xml.WriteString(info.FileName);
                xml.WriteEndElement();
            }

            xml.WriteEndElement();
        }
    }
}
