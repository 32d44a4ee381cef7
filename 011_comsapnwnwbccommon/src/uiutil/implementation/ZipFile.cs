using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace com.sap.nw.nwbc.uiutil.implementation
{
    /// <summary>
    /// A zip archive on disk that files and texts are added to or extracted from.
    /// The archive is written completely when the object is disposed.
    /// </summary>
    public class ZipFile : IDisposable
    {
        private readonly ZipArchive _archive;

        /// <summary>
        /// Opens the archive at <paramref name="path"/>, or starts a new one when the file is absent or empty.
        /// </summary>
        public ZipFile(string path)
        {
            _archive = new ZipArchive(new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite), ZipArchiveMode.Update);
        }

        /// <summary>
        /// A new unique path in the temp folder with the given extension (e.g. ".zip"); the file is not created.
        /// </summary>
        public static string CreateTempFile(string extension)
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        }

        /// <summary>
        /// Adds a text as entry at the root of the archive, replacing an entry of the same name.
        /// </summary>
        public void AddContent(string content, string entryName)
        {
            AddContent(content, entryName, "", true);
        }

        /// <summary>
        /// Adds a text (UTF-8) as entry in a folder of the archive.
        /// </summary>
        public void AddContent(string content, string entryName, string folderInsideZip, bool overwrite)
        {
            ZipArchiveEntry entry = CreateEntry(folderInsideZip, entryName, overwrite);
            if (entry == null)
                return;
            using (StreamWriter writer = new StreamWriter(entry.Open()))
            {
                writer.Write(content);
            }
        }

        /// <summary>
        /// Adds a file under its name in a folder of the archive (folder parts separated by \ or /).
        /// The file may be open for writing by others.
        /// </summary>
        public void AddFile(string filePath, string folderInsideZip, bool overwrite)
        {
            ZipArchiveEntry entry = CreateEntry(folderInsideZip, Path.GetFileName(filePath), overwrite);
            if (entry == null)
                return;
            entry.LastWriteTime = File.GetLastWriteTime(filePath);
            using (Stream source = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (Stream target = entry.Open())
            {
                source.CopyTo(target);
            }
        }

        /// <summary>
        /// Extracts all files below <paramref name="targetFolder"/> keeping their folders; existing files are replaced.
        /// Each extracted file is written to <paramref name="log"/>.
        /// </summary>
        public void ExtractAllFiles(string targetFolder, StringBuilder log)
        {
            foreach (ZipArchiveEntry entry in _archive.Entries)
            {
                if (entry.Name.Length == 0)
                    continue;
                string[] parts = entry.FullName.Split('/', '\\');
                string target = Path.Combine(targetFolder, Path.Combine(parts));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                entry.ExtractToFile(target, true);
                log.AppendLine("Extracted " + target);
            }
        }

        /// <summary>
        /// Writes the archive to disk and closes it.
        /// </summary>
        public void Dispose()
        {
            _archive.Dispose();
        }

        /// <summary>
        /// Creates the entry folder/name; an existing one is removed first, or kept (null returned) without overwrite.
        /// </summary>
        private ZipArchiveEntry CreateEntry(string folderInsideZip, string name, bool overwrite)
        {
            string folder = (folderInsideZip ?? "").Replace('\\', '/').Trim('/');
            string entryName = folder.Length == 0 ? name : folder + "/" + name;
            ZipArchiveEntry existing = _archive.GetEntry(entryName);
            if (existing != null)
            {
                if (!overwrite)
                    return null;
                existing.Delete();
            }
            return _archive.CreateEntry(entryName);
        }
    }
}
