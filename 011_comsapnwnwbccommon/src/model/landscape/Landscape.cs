using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.model.landscape
{
    /// <summary>
    /// The whole landscape: the entries of the global landscape file, which the administrator keeps and the client
    /// only reads, and those of the local landscape (<see cref="LandscapeLocal"/>).
    /// </summary>
    public sealed class Landscape
    {
        private static Landscape _instance;
        private readonly List<ILandscapeService> _globalServices = new List<ILandscapeService>();

        private Landscape()
        {
            try
            {
                string path = CfgUtil.GetLandscapeGlobalFilePath().GetAwaiter().GetResult().Value;
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    _globalServices.AddRange(ReadServices(File.ReadAllText(path), true));
            }
            catch (Exception e)
            {
                Log.LogException(e, "The global landscape could not be read");
            }
        }

        /// <summary>The landscape, read on first use.</summary>
        public static Landscape Instance => _instance ?? (_instance = new Landscape());

        /// <summary>True when the local landscape differs from its file.</summary>
        public bool HasToBeSaved => LandscapeLocal.Instance.HasToBeSaved;

        /// <summary>The entries of type <typeparamref name="T"/>, global ones first.</summary>
        public List<T> GetServices<T>()
        {
            return _globalServices.Concat(LandscapeLocal.Instance.Services).OfType<T>().ToList();
        }

        /// <summary>The entry with the id <paramref name="id"/>; null when there is none.</summary>
        public ILandscapeItem GetServiceById(string id)
        {
            return GetServices<ILandscapeItem>().FirstOrDefault(s => s.GUID == id);
        }

        /// <summary>Writes the local landscape.</summary>
        public void Save()
        {
            LandscapeLocal.Instance.Save();
        }

        internal static IEnumerable<ILandscapeService> ReadServices(string text, bool createdByAdmin)
        {
            return XDocument.Parse(text).Descendants("Service").Select(e => LandscapeServiceNwbc.FromXml(e, createdByAdmin)).ToList();
        }
    }
}
