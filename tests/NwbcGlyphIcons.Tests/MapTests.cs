using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Resources;
using System.Threading.Tasks;
using System.Xml.Linq;
using NwbcGlyphIcons.FileIO;
using Xunit;

namespace NwbcGlyphIcons.Tests
{
    /// <summary>
    /// The map and palette rules of GlyphsFromFile that run without WPF, on the map the assembly ships
    /// (the resource FileIO points Application.GetResourceStream at).
    /// </summary>
    public class MapTests
    {
        private static async Task<XElement> ShippedMap()
        {
            // Read straight from g.resources: a ResourceManager would read the assembly's attributes,
            // and its ThemeInfo needs PresentationFramework.
            var assembly = typeof(GlyphsFromFile).Assembly;
            using (var reader = new ResourceReader(assembly.GetManifestResourceStream("NwbcGlyphIcons.g.resources")))
            {
                var map = reader.Cast<DictionaryEntry>().Single(e => (string)e.Key == "fonts/glyphicons.xml");
                return await GlyphsFromFile.LoadXMLAsync((Stream)map.Value);
            }
        }

        private static XElement Glyph(XElement map, string unicodeIndex)
        {
            return map.Descendants("Glyph").Single(g => (string)g.Attribute("UnicodeIndex") == unicodeIndex);
        }

        [Fact]
        public async Task ColourPaletteHoldsTheMapColoursInOrder()
        {
            await GlyphsFromFile.ReadColorPalette(await ShippedMap());

            Assert.Equal(new[] { "#666666 Grey", "#2060C0 Blue", "#D06000 Orange" },
                GlyphsFromFile.ColorPalette.Select(c => c.Hex + " " + c.Name));
        }

        [Fact]
        public async Task PaletteMissingFromTheMapIsBlackAlone()
        {
            var map = await ShippedMap();
            await Task.WhenAll(GlyphsFromFile.ReadBackgroundColorPalette(map), GlyphsFromFile.ReadHCColorPalette(map),
                GlyphsFromFile.ReadFiori3ColorPalette(map), GlyphsFromFile.ReadFiori3DarkColorPalette(map),
                GlyphsFromFile.ReadColorPalette(new XElement("Root")));

            foreach (var palette in new[] { GlyphsFromFile.BackgroundColorPalette, GlyphsFromFile.HCColorPalette,
                GlyphsFromFile.Fiori3ColorPalette, GlyphsFromFile.Fiori3DarkColorPalette, GlyphsFromFile.ColorPalette })
            {
                Assert.Equal(new[] { "#000000 Black" }, palette.Select(c => c.Hex + " " + c.Name));
            }
        }

        [Fact]
        public async Task BidiCodesGiveTheirLabels()
        {
            var map = await ShippedMap();
            string Bidi(string code) => GlyphsFromFile.BIDINumberStrtoStr(GlyphsFromFile.ReadXMLAttribute(Glyph(map, code), "BIDI", string.Empty));
            string WdaBidi(string code) => GlyphsFromFile.WDABIDINumberStrtoStr(GlyphsFromFile.ReadXMLAttribute(Glyph(map, code), "WDABIDI", string.Empty));

            Assert.Equal("(1) No mirror NM", Bidi("E001"));
            Assert.Equal("(2) Mirror when RTL mode MRTL", Bidi("E002"));
            Assert.Equal("(A) Mirror when arabian mode MAR", GlyphsFromFile.BIDINumberStrtoStr("3"));
            Assert.Equal(string.Empty, GlyphsFromFile.BIDINumberStrtoStr(string.Empty));
            Assert.Equal("(2) Mirror when RTL mode WMRTL", WdaBidi("E002"));
            Assert.Equal("(1) No mirror WNM", GlyphsFromFile.WDABIDINumberStrtoStr("1"));
            Assert.Equal("?", WdaBidi("E001"));
        }

        [Fact]
        public async Task MissingAttributeGivesTheDefaultAndNumbersParseStrictly()
        {
            var map = await ShippedMap();

            Assert.Equal(2, GlyphsFromFile.ReadXMLAttribute(Glyph(map, "E003"), "NumberOfParts", 1));
            Assert.Equal(1, GlyphsFromFile.ReadXMLAttribute(Glyph(map, "E001"), "NumberOfParts", 1));
            Assert.Equal("ICON_GENERATE", GlyphsFromFile.ReadXMLAttribute(Glyph(map, "E001"), "AbapName", string.Empty));
            Assert.Equal("normal", GlyphsFromFile.ReadXMLAttribute(Glyph(map, "E001"), "Sizing", "normal"));
            Assert.Equal(string.Empty, GlyphsFromFile.ReadXMLAttribute(new XElement("Glyph", new XAttribute("Tags", "")), "Tags", "x"));
            Assert.Throws<FormatException>(() => GlyphsFromFile.ReadXMLAttribute(Glyph(map, "E001"), "AbapName", 1));
        }
    }
}
