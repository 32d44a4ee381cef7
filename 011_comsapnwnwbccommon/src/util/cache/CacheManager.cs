using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.util.cache
{
    /// <summary>
    /// The cache of one category: content files in <see cref="PathToStorage"/> and an index of their entries
    /// (file index.xml there), read on first use.
    /// </summary>
    public class CacheManager
    {
        private const string IndexFileName = "index.xml";
        private List<NWBCCacheEntry> _entries;

        internal CacheManager(string pathToStorage)
        {
            PathToStorage = pathToStorage;
        }

        /// <summary>
        /// The folder that holds this category's cache files.
        /// </summary>
        public string PathToStorage { get; }

        private string IndexPath => Path.Combine(PathToStorage, IndexFileName);

        private List<NWBCCacheEntry> Entries
        {
            get
            {
                if (_entries == null)
                    LoadCache();
                return _entries;
            }
        }

        /// <summary>
        /// (Re)reads the index; an unreadable or missing index gives an empty cache.
        /// </summary>
        public void LoadCache()
        {
            lock (this)
            {
                _entries = new List<NWBCCacheEntry>();
                if (!File.Exists(IndexPath))
                    return;
                try
                {
                    using (FileStream stream = File.OpenRead(IndexPath))
                        _entries = (List<NWBCCacheEntry>)new XmlSerializer(typeof(List<NWBCCacheEntry>)).Deserialize(stream);
                }
                catch (Exception ex)
                {
                    Log.LogException(ex, "Cache index not readable: " + IndexPath);
                }
            }
        }

        /// <summary>
        /// The entry stored under <paramref name="key"/>, or null.
        /// </summary>
        public NWBCCacheEntry GetCacheEntry(string key)
        {
            lock (this)
                return Entries.FirstOrDefault(e => e.id == key);
        }

        /// <summary>
        /// True when the content file of <paramref name="entry"/> exists and the entry has not expired; with a
        /// <paramref name="scope"/>, only when the entry was stored for that scope (its server time stamp, e.g. the
        /// user of a user menu or the navigation time stamp of a portal).
        /// </summary>
        public bool IsCacheFileExistsForEntry(NWBCCacheEntry entry, string scope = null)
        {
            if (entry == null || !entry.fileName.IsSet() || !File.Exists(Path.Combine(PathToStorage, entry.fileName)))
                return false;
            if (scope != null && scope != entry.serverTimeStamp)
                return false;
            return !DateTime.TryParseExact(entry.expirationDate, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime expires)
                || expires > DateTime.Now;
        }

        /// <summary>
        /// The content of <paramref name="entry"/>: a string for content stored with <see cref="AddContent"/>, a
        /// stream (read into memory) for content stored with <see cref="AddContentAsStream"/>; null when its file is
        /// gone.
        /// </summary>
        public object GetContent(NWBCCacheEntry entry)
        {
            string path = Path.Combine(PathToStorage, entry.fileName ?? "");
            if (!File.Exists(path))
                return null;
            if (entry.isStream)
                return new MemoryStream(File.ReadAllBytes(path), false);
            return File.ReadAllText(path, Encoding.UTF8);
        }

        /// <summary>
        /// Writes <paramref name="content"/> (its text) into a new file named <paramref name="prefix"/> + a unique
        /// part, and puts <paramref name="entry"/> into the index in place of the entry with the same id.
        /// <paramref name="flag"/> is accepted for the callers; no behaviour is known for it.
        /// </summary>
        /// <returns>The file name.</returns>
        public string AddContent(NWBCCacheEntry entry, string prefix, object content, bool flag)
        {
            entry.isStream = false;
            return Store(entry, prefix, path => File.WriteAllText(path, Convert.ToString(content, CultureInfo.InvariantCulture), Encoding.UTF8));
        }

        /// <summary>
        /// As <see cref="AddContent"/> for content given as a stream, copied from its current position.
        /// </summary>
        public string AddContentAsStream(NWBCCacheEntry entry, string prefix, object content, bool flag)
        {
            entry.isStream = true;
            return Store(entry, prefix, path =>
            {
                using (FileStream file = File.Create(path))
                    (content as Stream)?.CopyTo(file);
            });
        }

        /// <summary>
        /// Writes the index.
        /// </summary>
        public void SaveAll()
        {
            lock (this)
            {
                Directory.CreateDirectory(PathToStorage);
                using (FileStream stream = File.Create(IndexPath))
                    new XmlSerializer(typeof(List<NWBCCacheEntry>)).Serialize(stream, Entries);
            }
        }

        private string Store(NWBCCacheEntry entry, string prefix, Action<string> write)
        {
            Directory.CreateDirectory(PathToStorage);
            string fileName = prefix + Guid.NewGuid().ToString("N") + ".cache";
            write(Path.Combine(PathToStorage, fileName));
            entry.fileName = fileName;
            lock (this)
            {
                foreach (NWBCCacheEntry old in Entries.Where(e => e.id == entry.id && e != entry).ToList())
                {
                    Entries.Remove(old);
                    if (old.fileName.IsSet() && old.fileName != fileName)
                        File.Delete(Path.Combine(PathToStorage, old.fileName));
                }
                if (!Entries.Contains(entry))
                    Entries.Add(entry);
            }
            return fileName;
        }
    }
}
