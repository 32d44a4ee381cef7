using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading.Tasks;
using System.Xml;
using NwbcGlyphIcons.FileIO;
using NwbcGlyphIcons.Helper;
using Xunit;

namespace NwbcGlyphIcons.Tests
{
    /// <summary>
    /// The map as the control reads it: FileIO names the resource, and the streaming reader of
    /// GlyphsFromFile reads it section by section. Under Mono only the reader's palette sections run:
    /// Application.GetResourceStream (PresentationFramework), the reader's glyph section (PresentationCore
    /// colours) and GlyphFactory (its AbapName/AbapCode lookups and layers) do not load.
    /// </summary>
    public class MapTests
    {
        [Fact]
        public async Task TheMapFileIONamesGivesTheStreamingReaderItsColourPalette()
        {
            // Application.GetResourceStream's lookup of "/<assembly>;component/<path>": the path in
            // lower case, in the assembly's g.resources.
            string[] uri = FileIO.FileIO.GetXMLMapFileUri().OriginalString.TrimStart('/').Split(new[] { ";component/" }, StringSplitOptions.None);
            using (var resources = new ResourceReader(Assembly.Load(uri[0]).GetManifestResourceStream(uri[0] + ".g.resources")))
            using (var reader = new XmlTextReader((Stream)resources.Cast<DictionaryEntry>().Single(e => (string)e.Key == uri[1].ToLowerInvariant()).Value))
            {
                // the reader's loop hands the section <ColorPalette> to its handler
                while (reader.Read() && reader.Name != "ColorPalette") { }
                var palette = new List<HexToColorItem>();
                await (Task)typeof(GlyphsFromFile).GetMethod("ParseColorPalete", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { reader, palette, "ColorPalette" });

                Assert.Equal(new[] { "#666666 Grey", "#2060C0 Blue", "#D06000 Orange" }, palette.Select(c => c.Hex + " " + c.Name));
            }
        }
    }
}
