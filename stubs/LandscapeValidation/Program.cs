// Stand-in for the outside landscape validation tool that the console command LSCVAL runs (found as
// LandscapeValidation.exe beside the running program). It checks landscape files and writes its report
// as LandscapeValidation.txt into a zip archive.
// Command line: LandscapeValidation.exe [-silent] <result.zip> [<landscape file> ...]
// Exit code: 0 all files valid, 1 problems found, 2 wrong command line.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace LandscapeValidation
{
    /// <summary>
    /// Checks landscape files: the file exists, is well-formed XML, and each id occurs once.
    /// </summary>
    internal static class Program
    {
        private static readonly string[] IdNames = { "id", "uuid", "guid" };

        private static int Main(string[] args)
        {
            bool silent = args.Length > 0 && args[0] == "-silent";
            string[] paths = args.Skip(silent ? 1 : 0).ToArray();
            if (paths.Length == 0)
            {
                Console.Error.WriteLine("Usage: LandscapeValidation [-silent] <result.zip> [<landscape file> ...]");
                return 2;
            }

            var report = new StringBuilder();
            int problems = paths.Skip(1).Sum(file => Check(file, report));
            report.AppendLine((paths.Length - 1) + " file(s) checked, " + problems + " problem(s) found.");

            string zip = Path.GetFullPath(paths[0]);
            Directory.CreateDirectory(Path.GetDirectoryName(zip));
            File.Delete(zip);
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("LandscapeValidation.txt").Open()))
            {
                writer.Write(report);
            }

            if (!silent)
                Console.Write(Environment.NewLine + report);
            return problems == 0 ? 0 : 1;
        }

        /// <summary>
        /// Checks one file, adds its findings to the report and returns their number.
        /// </summary>
        private static int Check(string file, StringBuilder report)
        {
            report.AppendLine(file);
            if (!File.Exists(file))
            {
                report.AppendLine("  error: file not found");
                return 1;
            }

            XDocument document;
            try
            {
                document = XDocument.Load(file, LoadOptions.SetLineInfo);
            }
            catch (XmlException e)
            {
                report.AppendLine("  error: not well-formed XML: " + e.Message);
                return 1;
            }

            // Landscape entries are looked up by their id, so an id (attribute id, uuid or guid) may occur only once.
            var duplicates = document.Descendants().Attributes()
                .Where(a => IdNames.Contains(a.Name.LocalName.ToLowerInvariant()))
                .GroupBy(a => a.Value)
                .Where(g => g.Count() > 1)
                .ToList();
            foreach (var duplicate in duplicates)
                report.AppendLine("  error: id " + duplicate.Key + " occurs on lines " + string.Join(", ", duplicate.Select(a => ((IXmlLineInfo)a).LineNumber)));

            if (duplicates.Count == 0)
                report.AppendLine("  ok");
            return duplicates.Count;
        }
    }
}
