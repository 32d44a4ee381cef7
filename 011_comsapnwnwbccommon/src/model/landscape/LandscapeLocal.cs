using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.config.ServiceLandscape;

namespace com.sap.nw.nwbc.model.landscape
{
    /// <summary>
    /// The user's own landscape, kept in the local landscape file (<see cref="CfgUtil.GetLandscapeLocalFilePath"/>):
    /// a root element with one element <c>Service</c> per entry.
    /// </summary>
    public sealed class LandscapeLocal
    {
        private static LandscapeLocal _instance;
        private readonly List<ILandscapeService> _services = new List<ILandscapeService>();
        private string _savedText;

        private LandscapeLocal()
        {
            string path = CfgUtil.GetLandscapeLocalFilePath().GetAwaiter().GetResult();
            if (File.Exists(path))
                _services.AddRange(Landscape.ReadServices(File.ReadAllText(path), false));
            _savedText = ToText();
        }

        /// <summary>The local landscape, read from its file on first use.</summary>
        public static LandscapeLocal Instance => _instance ?? (_instance = new LandscapeLocal());

        /// <summary>The entries of the local landscape.</summary>
        public IList<ILandscapeService> Services => _services;

        /// <summary>True when the entries differ from the file.</summary>
        public bool HasToBeSaved => ToText() != _savedText;

        /// <summary>Adds an entry.</summary>
        public void AddService(ILandscapeService service)
        {
            lock (_services)
            {
                if (!_services.Contains(service))
                    _services.Add(service);
            }
        }

        /// <summary>Writes the entries that are to be saved to the local landscape file.</summary>
        public void Save()
        {
            string text = ToText();
            string path = CfgUtil.GetLandscapeLocalFilePath().GetAwaiter().GetResult();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            _savedText = text;
        }

        private string ToText()
        {
            lock (_services)
            {
                var services = _services.OfType<LandscapeServiceNwbc>().Where(s => s.ToBeSaved).Select(s => s.ToXml());
                return new XDocument(new XElement("Landscape", new XElement("Services", services))).ToString();
            }
        }
    }
}
