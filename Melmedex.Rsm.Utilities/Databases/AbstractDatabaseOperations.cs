using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Melmedex.Rsm.Utilities.Communication;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Utilities.Databases
{
    /// <summary>
    /// This class contains all the methods and properties needed to load and save
    /// a database to disk.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public abstract class AbstractDatabaseOperations<T>
        where T : IXmlConvertible<T>, new()
    {
        #region Constructors
        /// <summary>
        /// AbstractDatabaseOperations constructor.
        /// The database will be loaded.
        /// </summary>
        protected AbstractDatabaseOperations(string fileName, bool clean, string rootXmlTag = null, string databaseVersion = null)
        {
            // The root tag and version are needed by a save during this constructor, so they come in here.
            RootXmlTag = rootXmlTag;
            DatabaseVersion = databaseVersion;
            // The backup path is always the database path with ".bak" appended, so both files live
            // side by side.
            FileName = fileName;
            _backupFileName = fileName + ".bak";

            // The collection must exist before loading or adding the default entry, since both
            // write into it.
            Database = new SynchronizedCollection<T>();
            // A clean start writes a fresh file immediately, which also backs up any existing
            // readable file before replacing it.
            if (clean)
            {
                AddDefaultDatabaseEntry();
                Save();
            }
            else
            {
                Load();
            }
        }
        #endregion

        /// <summary>
        /// The lock is static, so it is shared by every instance of this generic type (one per T),
        /// not per file; loads and saves of different files of the same entry type serialize
        /// against each other.
        /// </summary>
        static readonly object _loadSaveLockObject = new object();

        readonly string _backupFileName;

        #region Properties
        /// <summary>
        /// The file name of the database
        /// </summary>
        public string FileName { get; protected set; }

        /// <summary>
        /// This is the underlying data.  All operations take place on a cached copy protected with a critical section.
        /// A new critical section will be created for each instance of Database.
        /// </summary>
        public SynchronizedCollection<T> Database { get; protected set; }

        /// <summary>
        /// The name of the root xml element containing all database entries.
        /// </summary>
        protected string RootXmlTag { get; set; }

        /// <summary>
        /// The xml version of the database
        /// </summary>
        protected string DatabaseVersion { get; set; }

        protected object LoadSaveLockObject { get { return _loadSaveLockObject; } }
        #endregion

        #region Methods

        /// <summary>
        /// Derived classes need to override this method with a default database entry.
        /// </summary>
        protected abstract void AddDefaultDatabaseEntry();

        /// <summary>
        /// Load the database from disk.
        /// </summary>
        public void Load()
        {
            // The repair save must run after the lock is released because Save takes the same
            // lock; the flag carries the decision out of the lock.
            bool saveToPersistWorkingBackup = false;
            lock (_loadSaveLockObject)
            {
                // Load always starts from an empty collection so a reload never merges with stale
                // entries.
                Database.Clear();

                // If only the backup exists, loading the main file throws and falls through to the
                // backup path below.
                if (File.Exists(FileName) || File.Exists(_backupFileName))
                {
                    try
                    {
                        LoadFileIntoDatabase(FileName);
                    }
                    catch (System.Exception e)
                    {
                        LogService.Error(SystemMessage.Format("Error reading Database: {0}", Diagnostics.FullExceptionTrace(e)));

                        LogService.Warn(SystemMessage.Format("Database file '{0}' contained an error.  Loading backup file: {1}", FileName, _backupFileName));
                        // A partial read may have added some entries before failing, so they are
                        // discarded before trying the backup.
                        Database.Clear();
                        if (File.Exists(_backupFileName))
                        {
                            try
                            {
                                LoadFileIntoDatabase(_backupFileName);
                                // The main file is bad but the backup is good, so it is rewritten
                                // from the backup without copying the bad file over the good
                                // backup.
                                saveToPersistWorkingBackup = true;
                                LogService.Info(SystemMessage.Format("Database successfully loaded from backup: {0}", _backupFileName));
                            }
                            catch (System.Exception ex)
                            {
                                LogService.Error(SystemMessage.Format("Error reading backup Database: {0}", Diagnostics.FullExceptionTrace(ex)));
                                Database.Clear();
                                LogService.Info(SystemMessage.Format("{0} database failed to load from original and backup.  New Database Initialized.", FileName));
                                // With both files unreadable, the store is reset to defaults and
                                // saved so the next load succeeds.
                                AddDefaultDatabaseEntry();
                                Save();
                            }
                        }
                        else
                        {
                            // In this case the collection stays empty and nothing is written, so
                            // the bad file remains on disk.
                            LogService.Error(SystemMessage.Format("No backup file exists: {0}", _backupFileName));
                        }
                    }
                }
                else
                {
                    LogService.Info(SystemMessage.Format("{0} database doesn't exist.  New Database Initialized.", FileName));
                    // A missing store gets default entries in memory only; nothing is written
                    // until the next save.
                    AddDefaultDatabaseEntry();
                }
            }
            if (saveToPersistWorkingBackup)
                Save(false);
        }

        /// <summary>
        /// Save the database to disk, keeping a backup of the verified original.
        /// </summary>
        public void Save()
        {
            Save(true);
        }

        /// <summary>
        /// Save the database to disk.
        /// </summary>
        void Save(bool makeBackupOfOriginal)
        {
            lock (_loadSaveLockObject)
            {
                if (File.Exists(FileName))
                {
                    // Only a file that parses completely is copied to the backup, so a corrupt
                    // main file never overwrites a good backup.
                    if (makeBackupOfOriginal && VerifyDatabaseFile(FileName))
                    {
                        File.Copy(FileName, _backupFileName, true);
                    }
                    else
                    {
                        LogService.Error(SystemMessage.Format("Warning when saving backup of database, {0} database was bad on disk.", FileName));
                    }
                    // Deleting first means the new file is written from scratch; OpenOrCreate
                    // alone would leave trailing bytes of a longer old file.
                    File.Delete(FileName);
                }
                using (FileStream fs = new FileStream(FileName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
                using (XmlTextWriter w = new XmlTextWriter(fs, Encoding.UTF8))
                {
                    w.Formatting = Formatting.Indented;
                    w.Indentation = 4;
                    w.IndentChar = ' ';
                    w.WriteStartDocument();
                    w.WriteStartElement(RootXmlTag);
                    // The version attribute is written from DatabaseVersion, which derived classes
                    // set.
                    w.WriteAttributeString("version", DatabaseVersion);

                    foreach (T entry in Database)
                    {
                        // Each entry is wrapped in an "entry" element, the tag that loading and
                        // verification search for by name.
                        w.WriteStartElement("entry");
                        entry.WriteToXml(w);
                        w.WriteEndElement();
                    }

                    w.WriteEndElement();
                    w.WriteEndDocument();
                    w.Flush();
                }
            }
        }

        /// <summary>
        /// Verifies that xml data may be read properly from the specified file
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        bool VerifyDatabaseFile(string fileName)
        {
            bool result;
            try
            {
                var xDoc = new XmlDocument();
                xDoc.Load(fileName);

                XmlNodeList entryNodes = xDoc.GetElementsByTagName("entry");

                // Entries are parsed into a throwaway list purely to prove every one can be read;
                // any exception means the file is unusable.
                var tmpDb = new System.Collections.Generic.List<T>();
                foreach (XmlNode xmlNode in entryNodes)
                {
                    tmpDb.Add(new T().ReadFromXml(xmlNode));
                }
                tmpDb.Clear();// Everything was read fine!

                result = true;
            }
            catch (System.Exception)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Load the database into memory.  This assumes the database is already locked and clear.
        /// </summary>
        void LoadFileIntoDatabase(string fileName)
        {
            var xDoc = new XmlDocument();
            xDoc.Load(fileName);

            // GetElementsByTagName searches the whole document, so "entry" elements at any depth
            // are picked up.
            XmlNodeList entryNodes = xDoc.GetElementsByTagName("entry");

            foreach (XmlNode xmlNode in entryNodes)
            {
                Database.Add(new T().ReadFromXml(xmlNode));
            }

            // A file that parses but holds no entries is treated like a new store and given the
            // default entries.
            if (!Database.Any())
            {
                LogService.Info(SystemMessage.Format("{0} Contained no entries.  New Database Initialized.", FileName));
                AddDefaultDatabaseEntry();
            }
        }
        #endregion

    }
}
