/*
 * Loads the glyph map XML packaged with the application and applies it to glyph models that
 * already exist in GlyphFactory.INSTANCE, and fills the static colour palettes, the list of named
 * palettes and the favourites. There are two ways in. MergeXMLtoGlyphModelCollection loads the
 * whole document as an XElement tree and runs the Read* methods side by side.
 * MergeXMLtoGlyphModelCollectionFast streams the file once with an XmlTextReader and hands the
 * shared reader to the Parse* helpers one after another. Both ways reset, then use, the static
 * compound-glyph state, so Glyph elements must be handled in document order, one load at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Resources;
using System.Xml;
using System.Xml.Linq;
using NwbcGlyphIcons.Helper;

namespace NwbcGlyphIcons.FileIO
{
    public static class GlyphsFromFile
    {
        /// <summary>
        /// Compound glyph that is still collecting its parts. It is static and shared by ReadGlyphs
        /// and ParseGlyph, so it carries over between Glyph elements; each load resets it. Parts are
        /// matched purely by the order of the Glyph elements in the document.
        /// </summary>
        private static GlyphModel __compundGlyph;

        /// <summary>
        /// Parts the compound glyph in __compundGlyph still expects. Zero means its parts are
        /// complete, and it gets marked on the next glyph handled.
        /// </summary>
        private static int __numberOfChildren;

        /// <summary>
        /// Each palette field is replaced with a new list by every load that finds the element; a
        /// caller holding the old list keeps the old contents. The lookup methods below read these
        /// fields and need a load to have run first.
        /// </summary>
        public static List<HexToColorItem> ColorPalette;
        public static List<HexToColorItem> BackgroundColorPalette;
        public static List<HexToColorItem> HCColorPalette;

        public static List<HexToColorItem> Fiori3ColorPalette;
        public static List<HexToColorItem> Fiori3DarkColorPalette;

        /// <summary>
        /// Named palettes, each with a Name, a URLToSpec and its own ColorItem list, as opposed to
        /// the flat single-purpose palettes above.
        /// </summary>
        public static List<ColorPalett> ColorPalettes;
        #region Load Data
        public static async Task MergeXMLtoGlyphModelCollection()
        {
            // Clears leftover compound state from an earlier load, so a half-filled compound
            // cannot take parts from this document.
            __compundGlyph = null;
            __numberOfChildren = 0;
            XElement root;
            // When no map file URI is available, the method returns before reading anything, and
            // the palettes keep whatever an earlier load put there.
            if (FileIO.GetXMLMapFileUri() != null)
            {
                // Application.GetResourceStream opens the packaged resource, and LoadXMLAsync
                // parses it into a tree on a pool thread.
                root = await LoadXMLAsync(Application.GetResourceStream(FileIO.GetXMLMapFileUri()).Stream, LoadOptions.PreserveWhitespace);
            }
            else
            {
                return;
            }
            // ReadGlyphs contains no await, so it runs to completion on the calling thread while
            // this list is being built, before the other readers are started. The palette readers
            // each run on their own pool thread and each writes only its own field. ReadFavorites
            // does its lookups after the glyph metadata is set.
            await Task.WhenAll(new List<Task> { ReadGlyphs(root), ReadColorPalettes(root), ReadColorPalette(root), ReadFiori3ColorPalette(root), ReadFiori3DarkColorPalette(root), ReadBackgroundColorPalette(root), ReadHCColorPalette(root), ReadFavorites(root) }).ConfigureAwait(false);
        }


        /// <summary>
        /// Streaming alternative to MergeXMLtoGlyphModelCollection that reads the document once,
        /// forward only. It sets a palette only when its element appears. It adds no fallback Black
        /// entry and does not read favourites.
        /// </summary>
        public static async Task MergeXMLtoGlyphModelCollectionFast()
        {
            __compundGlyph = null;
            __numberOfChildren = 0;

            if (FileIO.GetXMLMapFileUri() != null)
            {

                // The same resource stream as the tree path. The using block below disposes the
                // reader when reading ends or on an early return.
                StreamResourceInfo resourceInfo = Application.GetResourceStream(FileIO.GetXMLMapFileUri());

                using (XmlTextReader reader = new XmlTextReader(resourceInfo.Stream))
                {
                    string lastStartElementName = null;

                    // The outer loop only dispatches on element names. Each helper moves the same
                    // reader forward to the end tag of the section it was given, so reading
                    // resumes after that section.
                    while (reader.Read())
                    {
                        // A self-closing element such as an empty Glyphs or palette element is
                        // skipped entirely, so its list field is not reassigned. IsEmptyElement is
                        // false for every non-element node, so those nodes still reach the switch.
                        if (!reader.IsEmptyElement)
                        {
                            switch (reader.NodeType)
                            {

                                case XmlNodeType.Document:
                                    break;

                                case XmlNodeType.Element:
                                    lastStartElementName = reader.Name;
                                    switch (lastStartElementName)
                                    {
                                        case "Glyphs":
                                            // Each helper is awaited before the next Read, so only
                                            // one thread touches the reader at a time even though
                                            // the helpers wrap their work in Task.Run.
                                            await MergeGlyps(reader);
                                            break;
                                        case "Fiori3DarkColorPalette":
                                            Fiori3DarkColorPalette = new List<HexToColorItem>();
                                            await ParseColorPalete(reader, Fiori3DarkColorPalette, "Fiori3DarkColorPalette");
                                            break;
                                        case "Fiori3ColorPalette":
                                            Fiori3ColorPalette = new List<HexToColorItem>();
                                            await ParseColorPalete(reader, Fiori3ColorPalette, "Fiori3ColorPalette");
                                            break;
                                        case "HighContrastColorPalette":
                                            HCColorPalette = new List<HexToColorItem>();
                                            await ParseColorPalete(reader, HCColorPalette, "HighContrastColorPalette");
                                            break;
                                        case "BackgroundColorPalette":
                                            BackgroundColorPalette = new List<HexToColorItem>();
                                            await ParseColorPalete(reader, BackgroundColorPalette, "BackgroundColorPalette");
                                            break;
                                        case "ColorPalette":
                                            ColorPalette = new List<HexToColorItem>();
                                            await ParseColorPalete(reader, ColorPalette, "ColorPalette");
                                            break;
                                        case "ColorPalettes":
                                            ColorPalettes = new List<ColorPalett>();
                                            await ParseColorPalettes(reader, ColorPalettes, "ColorPalettes");
                                            break;


                                        default:
                                            break;
                                    }
                                    break;

                                // The end tag of Root stops the read. Nothing after it in the
                                // stream is parsed.
                                case XmlNodeType.EndElement:
                                    lastStartElementName = reader.Name;
                                    if (lastStartElementName == "Root")
                                    {
                                        return;
                                    }
                                    break;

                            }

                        }

                    }
                }
            }
        }

        /// <summary>
        /// Reads ColorPalett elements until the end tag named colorpalettesEndName. A missing Name
        /// or URLToSpec attribute leaves that property null, since GetAttribute returns null; this
        /// path has no placeholder text.
        /// </summary>
        private static Task ParseColorPalettes(XmlTextReader reader, List<ColorPalett> colorPalettes, string colorpalettesEndName)
        {
            return Task.Run(() =>
            {
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {

                        case XmlNodeType.Element:
                            if (reader.Name == "ColorPalett")
                            {
                                ColorPalett colorPalett = new ColorPalett();
                                colorPalett.Name = reader.GetAttribute("Name");
                                colorPalett.URLToSpec = reader.GetAttribute("URLToSpec");
                                // Consumes the reader up to </ColorPalett>, so the outer loop
                                // resumes after that palette; a self-closing one has no colours.
                                if (!reader.IsEmptyElement) ParseColorPalete2(reader, colorPalett, "ColorPalett");
                                colorPalettes.Add(colorPalett);
                            }
                            break;

                        case XmlNodeType.EndElement:
                            if (reader.Name.Equals(colorpalettesEndName))
                            {
                                return;
                            }
                            break;
                        default:
                            break;
                    }
                }
            });
        }

        /// <summary>
        /// Collects Color elements into one named palette and returns at the first end tag named
        /// colorpalett. The caller must not pass a self-closing element, or this loop would read
        /// past it into the following palettes.
        /// </summary>
        private static void ParseColorPalete2(XmlTextReader reader, ColorPalett colorPalett, string colorpalett)
        {
            while (reader.Read())
            {
                switch (reader.NodeType)
                {

                    case XmlNodeType.Element:
                        if (reader.Name == "Color")
                        {
                            ParseColorItem(reader, colorPalett);
                        }
                        break;

                    case XmlNodeType.EndElement:
                        if (reader.Name.Equals(colorpalett))
                        {
                            return;
                        }
                        break;
                    default:
                        break;
                }
            }
        }



        /// <summary>
        /// Copies Hex and Name as raw strings. A missing attribute gives null, and nothing here
        /// checks that the hex parses.
        /// </summary>
        private static void ParseColorItem(XmlTextReader reader, ColorPalett colorPalett)
        {
            var hexToColorItem = new ColorItem();
            hexToColorItem.Hex = reader.GetAttribute("Hex");
            hexToColorItem.Name = reader.GetAttribute("Name");
            colorPalett.Items.Add(hexToColorItem);
        }

        /// <summary>
        /// Same loop as ParseColorPalettes but for a flat palette: each Color element directly
        /// becomes a HexToColorItem in the list passed in. The loop stops at the end tag whose name
        /// matches nameOfPalette.
        /// </summary>
        private static Task ParseColorPalete(XmlTextReader reader, List<HexToColorItem> palette, string nameOfPalette)
        {
            return Task.Run(() =>
            {
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {

                        case XmlNodeType.Element:
                            if (reader.Name == "Color")
                            {
                                ParseHexToColorItem(reader, palette);
                            }
                            break;

                        case XmlNodeType.EndElement:
                            if (reader.Name.Equals(nameOfPalette))
                            {
                                return;
                            }
                            break;
                        default:
                            break;
                    }
                }
            });
        }

        private static void ParseHexToColorItem(XmlTextReader reader, List<HexToColorItem> palete)
        {
            var hexToColorItem = new HexToColorItem();
            hexToColorItem.Hex = reader.GetAttribute("Hex");
            hexToColorItem.Name = reader.GetAttribute("Name");
            palete.Add(hexToColorItem);
        }

        /// <summary>
        /// Handles every Glyph start tag until &lt;/Glyphs&gt;. ParseGlyph only reads attributes
        /// and does not move the reader, so the loop goes on to the next node after each glyph.
        /// </summary>
        private static Task MergeGlyps(XmlTextReader reader)
        {
            return Task.Run(() =>
            {
                try
                {
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {

                            case XmlNodeType.Element:
                                if (reader.Name == "Glyph")
                                {
                                    ParseGlyph(reader);
                                }
                                break;

                            case XmlNodeType.EndElement:
                                if (reader.Name.Equals("Glyphs"))
                                {
                                    return;
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }
                catch (XmlException)
                {
                }
            });
        }

        /// <summary>
        /// Streaming counterpart of the loop body in ReadGlyphs, reading every attribute from the
        /// reader's current Glyph element. It also sets BidiMode, which ReadGlyphs does not set.
        /// </summary>
        private static void ParseGlyph(XmlTextReader reader)
        {

            // Only glyphs already registered under their UnicodeIndex are updated. An unknown
            // index skips the element completely, so it neither counts as a compound part nor
            // closes a compound.
            GlyphModel tmpGlyph = GetGlyphByIndexSync(reader.GetAttribute("UnicodeIndex"));


            if (tmpGlyph != null)
            {
                // A missing colour falls back to Magenta for the light and dark variants, and to
                // Black or White for the high-contrast ones.
                tmpGlyph.LightColor = ReadXMLAttribute(reader, "LightColor", Colors.Magenta);
                tmpGlyph.DarkColor = ReadXMLAttribute(reader, "DarkColor", Colors.Magenta);
                tmpGlyph.HcWhiteColor = ReadXMLAttribute(reader, "HCWhiteColor", Colors.Black);
                tmpGlyph.HcBlackColor = ReadXMLAttribute(reader, "HCBlackColor", Colors.White);
                tmpGlyph.LightPressedColor = ReadXMLAttribute(reader, "LightPressedColor", Colors.Magenta);
                tmpGlyph.DarkPressedColor = ReadXMLAttribute(reader, "DarkPressedColor", Colors.Magenta);
                tmpGlyph.HcWhitePressedColor = ReadXMLAttribute(reader, "HCWhitePressedColor", Colors.Black);
                tmpGlyph.HcBlackPressedColor = ReadXMLAttribute(reader, "HCBlackPressedColor", Colors.White);
                tmpGlyph.Tags = ReadXMLAttribute(reader, "Tags", string.Empty);
                GlyphFactory.INSTANCE.AddToTagsCollection(tmpGlyph.Tags);
                tmpGlyph.Alias = ReadXMLAttribute(reader, "Alias", string.Empty);

                // A missing NumberOfParts counts as 1, giving a simple glyph. Any other value, 0
                // or negative included, marks the glyph Compound. Only values above 1 make it
                // collect parts in the step below.
                int numberOfMergedGlyphs = ReadXMLAttribute(reader, "NumberOfParts", 1);
                if (numberOfMergedGlyphs == 1)
                {
                    tmpGlyph.Status = GlyphStatus.Simple;
                }
                else
                {
                    tmpGlyph.Status = GlyphStatus.Compound;
                }

                // Parts are assigned by order. Trace NumberOfParts="3" on glyph A: A becomes the
                // collector with 2 parts to take. B is added to A's children, leaving 1, and C is
                // added, leaving 0. When D comes, A is marked IsMergedWithXML and released. A part
                // that itself has NumberOfParts above 1 is still added to its parent, then
                // replaces the parent as the collector.
                if (__compundGlyph != null && __numberOfChildren != 0)
                {
                    __compundGlyph.ChildrenModels.Add(tmpGlyph);
                    __numberOfChildren--;
                }
                else
                if (__compundGlyph != null && __numberOfChildren == 0)
                {
                    __compundGlyph.IsMergedWithXML = true;
                    __compundGlyph = null;
                }

                // Runs after the part check, so a compound that arrives just when the previous one
                // is complete both closes that one and starts collecting for itself.
                if (tmpGlyph.Status == GlyphStatus.Compound && numberOfMergedGlyphs > 1)
                {
                    __compundGlyph = tmpGlyph;
                    __numberOfChildren = numberOfMergedGlyphs - 1;
                }

                // BIDI is read twice. As text, "1" to "3" map to labels and anything else to
                // empty. As a number, a missing attribute gives 1, and a value outside BidiMode
                // leaves BidiMode unchanged.
                tmpGlyph.BIDI = BIDINumberStrtoStr(ReadXMLAttribute(reader, "BIDI", string.Empty));
                int udefbidi = ReadXMLAttribute(reader, "BIDI", 1);
                if (Enum.IsDefined(typeof(BidiMode), udefbidi))
                {
                    tmpGlyph.BidiMode = (BidiMode)udefbidi;
                }

                // A missing WDABIDI gives "?", not empty, because of the mapping method's default.
                tmpGlyph.WDABIDI = WDABIDINumberStrtoStr(ReadXMLAttribute(reader, "WDABIDI", string.Empty));
                tmpGlyph.Sizing = ReadXMLAttribute(reader, "Sizing", "normal");
                tmpGlyph.LayerType = ReadXMLAttribute(reader, "LayerType", "Default");
                tmpGlyph.ABAPName = ReadXMLAttribute(reader, "AbapName", string.Empty);
                tmpGlyph.ABAPShortName = ReadXMLAttribute(reader, "AbapShortName", string.Empty);
                tmpGlyph.WDAName = ReadXMLAttribute(reader, "WDAName", string.Empty);
                tmpGlyph.WDA = ReadXMLAttribute(reader, "WDA", string.Empty);
                tmpGlyph.Category = ReadXMLAttribute(reader, "Category", string.Empty);
                // The date text is parsed with German culture rules, which read day before month.
                // With no attribute, DateTime.MinValue is formatted with the current culture and
                // then parsed back.
                tmpGlyph.ModificationDate = DateTime.Parse(ReadXMLAttribute(reader, "ModificationDate", DateTime.MinValue.ToString()), new CultureInfo("DE"));

                // Last one wins: a second glyph with the same ABAPName replaces the first in the
                // name map.
                if (!tmpGlyph.ABAPName.Equals(string.Empty))
                {
                    if (GlyphFactory.INSTANCE.IconNameToGlyphModel.ContainsKey(tmpGlyph.ABAPName))
                    {
                        GlyphFactory.INSTANCE.IconNameToGlyphModel[tmpGlyph.ABAPName] = tmpGlyph;
                    }
                    else
                    {
                        GlyphFactory.INSTANCE.IconNameToGlyphModel.Add(tmpGlyph.ABAPName, tmpGlyph);
                    }
                }

                // The short code is mapped to the long name only when both are set, so every value
                // in this map is a non-empty ABAPName. A repeated short code takes the later name.
                if (!tmpGlyph.ABAPShortName.Equals(string.Empty) &&
                    !tmpGlyph.ABAPName.Equals(string.Empty))
                {
                    if (GlyphFactory.INSTANCE.AbapIconCodeToName.ContainsKey(tmpGlyph.ABAPShortName))
                    {
                        GlyphFactory.INSTANCE.AbapIconCodeToName[tmpGlyph.ABAPShortName] = tmpGlyph.ABAPName;
                    }
                    else
                    {
                        GlyphFactory.INSTANCE.AbapIconCodeToName.Add(tmpGlyph.ABAPShortName, tmpGlyph.ABAPName);
                    }
                }
            }
        }

        /// <summary>
        /// Load [Async] an XML file with given System.IO.Stream
        /// </summary>
        /// <param name="stream">XML File as Stream</param>
        /// <param name="loadOptions">LoadOption PreserveWhitespace as default</param>
        /// <returns>XElement of Xdocument</returns>
        public static Task<XElement> LoadXMLAsync(Stream stream, LoadOptions loadOptions = LoadOptions.PreserveWhitespace)
        {
            // The whole stream is parsed on a pool thread and is not closed here; the caller owns
            // it.
            return Task.Run(() =>
            {
                return XElement.Load(stream, loadOptions);
            });
        }

        /// <summary>
        /// Method to read XML to a tmp GlyphModel (metadata)
        /// </summary>
        public static async Task ReadGlyphs(XElement root)
        {
            Stopwatch timeStopper = new Stopwatch();
            timeStopper.Start();
            // A null root leaves all glyphs untouched.
            if (root != null)
            {
                // Uses the first Glyphs element at any depth. If there is none, the root itself is
                // taken as the parent of the Glyph elements.
                var firstGlyphsNode = (
                     from that in root.Descendants("Glyphs")
                     select that).FirstOrDefault();
                if (firstGlyphsNode == null)
                {
                    firstGlyphsNode = root;
                }

                // Only direct Glyph children of that node are handled, in document order. The
                // compound-part counting below depends on that order.
                foreach (var glyphXml in from element in firstGlyphsNode.Elements("Glyph")
                                         select element)
                {
                    // Unregistered indices return null and the element is skipped; skipped
                    // elements do not use up compound parts.
                    var tmpGlyph = GetGlyphByIndexSync(glyphXml.Attribute("UnicodeIndex"));

                    if (tmpGlyph != null)
                    {
                        tmpGlyph.LightColor = ReadXMLAttribute(glyphXml, "LightColor", Colors.Magenta);
                        tmpGlyph.DarkColor = ReadXMLAttribute(glyphXml, "DarkColor", Colors.Magenta);
                        tmpGlyph.HcWhiteColor = ReadXMLAttribute(glyphXml, "HCWhiteColor", Colors.Black);
                        tmpGlyph.HcBlackColor = ReadXMLAttribute(glyphXml, "HCBlackColor", Colors.White);
                        tmpGlyph.LightPressedColor = ReadXMLAttribute(glyphXml, "LightPressedColor", Colors.Magenta);
                        tmpGlyph.DarkPressedColor = ReadXMLAttribute(glyphXml, "DarkPressedColor", Colors.Magenta);
                        tmpGlyph.HcWhitePressedColor = ReadXMLAttribute(glyphXml, "HCWhitePressedColor", Colors.Black);
                        tmpGlyph.HcBlackPressedColor = ReadXMLAttribute(glyphXml, "HCBlackPressedColor", Colors.White);
                        tmpGlyph.Tags = ReadXMLAttribute(glyphXml, "Tags", string.Empty);
                        GlyphFactory.INSTANCE.AddToTagsCollection(tmpGlyph.Tags);
                        tmpGlyph.Alias = ReadXMLAttribute(glyphXml, "Alias", string.Empty);

                        // Same part rule and state changes as in ParseGlyph. The statics are
                        // shared, so this loop and MergeGlyps must not run at the same time.
                        int numberOfMergedGlyphs = ReadXMLAttribute(glyphXml, "NumberOfParts", 1);
                        if (numberOfMergedGlyphs == 1)
                        {
                            tmpGlyph.Status = GlyphStatus.Simple;
                        }
                        else
                        {
                            tmpGlyph.Status = GlyphStatus.Compound;
                        }

                        if (__compundGlyph != null && __numberOfChildren != 0)
                        {
                            __compundGlyph.ChildrenModels.Add(tmpGlyph);
                            __numberOfChildren--;
                        }
                        else
                        if (__compundGlyph != null && __numberOfChildren == 0)
                        {
                            __compundGlyph.IsMergedWithXML = true;
                            __compundGlyph = null;
                        }
                        if (tmpGlyph.Status == GlyphStatus.Compound && numberOfMergedGlyphs > 1)
                        {
                            __compundGlyph = tmpGlyph;
                            __numberOfChildren = numberOfMergedGlyphs - 1;
                        }


                        // Only the text label of BIDI is set on this path; BidiMode keeps its
                        // earlier value.
                        tmpGlyph.BIDI = BIDINumberStrtoStr(ReadXMLAttribute(glyphXml, "BIDI", string.Empty));
                        tmpGlyph.WDABIDI = WDABIDINumberStrtoStr(ReadXMLAttribute(glyphXml, "WDABIDI", string.Empty));
                        tmpGlyph.Sizing = ReadXMLAttribute(glyphXml, "Sizing", "normal");
                        tmpGlyph.LayerType = ReadXMLAttribute(glyphXml, "LayerType", "Default");
                        // ABAPShortName is read before ABAPName here, the reverse of ParseGlyph.
                        // Both are set before the maps below use them.
                        tmpGlyph.ABAPShortName = ReadXMLAttribute(glyphXml, "AbapShortName", string.Empty);
                        tmpGlyph.ABAPName = ReadXMLAttribute(glyphXml, "AbapName", string.Empty);
                        tmpGlyph.WDAName = ReadXMLAttribute(glyphXml, "WDAName", string.Empty);
                        tmpGlyph.WDA = ReadXMLAttribute(glyphXml, "WDA", string.Empty);
                        tmpGlyph.Category = ReadXMLAttribute(glyphXml, "Category", string.Empty);
                        // Same German-culture date parsing as in ParseGlyph, with
                        // DateTime.MinValue as text when the attribute is missing.
                        tmpGlyph.ModificationDate = DateTime.Parse(ReadXMLAttribute(glyphXml, "ModificationDate", DateTime.MinValue.ToString()), new CultureInfo("DE"));





                        // Same last-one-wins rules for the two ABAP maps as in ParseGlyph.
                        if (!tmpGlyph.ABAPName.Equals(string.Empty))
                        {
                            if (GlyphFactory.INSTANCE.IconNameToGlyphModel.ContainsKey(tmpGlyph.ABAPName))
                            {
                                GlyphFactory.INSTANCE.IconNameToGlyphModel[tmpGlyph.ABAPName] = tmpGlyph;
                            }
                            else
                            {
                                GlyphFactory.INSTANCE.IconNameToGlyphModel.Add(tmpGlyph.ABAPName, tmpGlyph);
                            }
                        }

                        if (!tmpGlyph.ABAPShortName.Equals(string.Empty) &&
                            !tmpGlyph.ABAPName.Equals(string.Empty))
                        {
                            if (GlyphFactory.INSTANCE.AbapIconCodeToName.ContainsKey(tmpGlyph.ABAPShortName))
                            {
                                GlyphFactory.INSTANCE.AbapIconCodeToName[tmpGlyph.ABAPShortName] = tmpGlyph.ABAPName;
                            }
                            else
                            {
                                GlyphFactory.INSTANCE.AbapIconCodeToName.Add(tmpGlyph.ABAPShortName, tmpGlyph.ABAPName);
                            }
                        }
                    }
                }
            }
            timeStopper.Stop();
        }

        //Hilfsmethoden
        public static string BIDINumberStrtoStr(string bIDI)
        {
            // Maps the numeric BIDI code to a display label. Example: "2" gives the RTL-mirror
            // label, while "" from a missing attribute, or any unlisted value, gives string.Empty.
            switch (bIDI)
            {
                case "1":
                    return "(1) No mirror NM";
                case "2":
                    return "(2) Mirror when RTL mode MRTL";
                case "3":
                    return "(A) Mirror when arabian mode MAR";
                default:
                    return string.Empty;
            }
        }

        public static string WDABIDINumberStrtoStr(string wDABIDI)
        {
            // Only "1" and "2" are known. Any other input, empty included, gives "?".
            switch (wDABIDI)
            {
                case "1":
                    return "(1) No mirror WNM";
                case "2":
                    return "(2) Mirror when RTL mode WMRTL";
                default:
                    return "?";
            }
        }

        /// <summary>
        /// Read a XAttribute and return its value. If it is missing return the default value
        /// </summary>
        /// <param name="element"></param>
        /// <param name="attributeName"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static string ReadXMLAttribute(XElement element, string attributeName, string defaultValue)
        {
            // An attribute that is present but empty returns "", not the default.
            XAttribute xAttribute = element.Attribute(attributeName);
            if (xAttribute == null)
            {
                return defaultValue;
            }
            return xAttribute.Value;
        }

        /// <summary>
        /// *overloading* Read a XAttribute and return its value as int. If it is missing return the default value
        /// </summary>
        /// <param name="element"></param>
        /// <param name="attributeName"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static int ReadXMLAttribute(XElement element, string attributeName, int defaultValue)
        {
            XAttribute xAttribute = element.Attribute(attributeName);
            if (xAttribute == null)
            {
                return defaultValue;
            }
            // Convert.ToInt32 parses with the current culture and allows surrounding white space,
            // so " 3 " gives 3. Empty or non-numeric text throws FormatException, and a value
            // beyond the Int32 range throws OverflowException.
            return Convert.ToInt32(xAttribute.Value);
        }

        /// <summary>
        /// *overloading* Read a XAttribute and return its value as Color. If it is missing return the default value
        /// </summary>
        /// <param name="element"></param>
        /// <param name="attributeName"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static Color ReadXMLAttribute(XElement element, string attributeName, Color defaultValue)
        {
            XAttribute xAttribute = element.Attribute(attributeName);
            if (xAttribute == null)
            {
                return defaultValue;
            }
            // ColorConverter accepts hex forms such as #RRGGBB and #AARRGGBB as well as WPF colour
            // names. Text it cannot read throws rather than returning the default.
            return (Color)ColorConverter.ConvertFromString(xAttribute.Value);
        }

        #region overloading XMLReader
        /// <summary>
        /// Reads from the reader's current element. GetAttribute returns null when the attribute is
        /// absent, which picks the default. These overloads behave like the XElement ones above.
        /// </summary>
        public static string ReadXMLAttribute(XmlReader reader, string attributeName, string defaultValue)
        {
            string xAttribute = reader.GetAttribute(attributeName);
            if (xAttribute == null)
            {
                return defaultValue;
            }
            return xAttribute;
        }

        public static int ReadXMLAttribute(XmlReader reader, string attributeName, int defaultValue)
        {
            string xAttribute = reader.GetAttribute(attributeName);
            if (xAttribute == null)
            {
                return defaultValue;
            }
            // Same parsing and exceptions as the XElement int overload.
            return Convert.ToInt32(xAttribute);
        }

        public static Color ReadXMLAttribute(XmlReader reader, string attributeName, Color defaultValue)
        {
            string xAttribute = reader.GetAttribute(attributeName);
            if (xAttribute == null)
            {
                return defaultValue;
            }
            // Same conversion and failures as the XElement Color overload.
            return (Color)ColorConverter.ConvertFromString(xAttribute);
        }

        #endregion

        /// <summary>
        /// Read Favorites from the XML if there are any saved.
        /// Should be called after all icons are loaded
        /// </summary>
        public static async Task ReadFavorites(XElement root)
        {
            // Each Favorite's Unicode-Hex value is used as a key into the same UnicodeIndex map
            // that glyphs are found by. Favourites that are not found are skipped, and no
            // duplicate check is made before adding.
            if (root != null)
            {
                // Get the first Favorites node
                var firstFavorites = (
                     from that in root.Descendants("Favorites")
                     select that).FirstOrDefault();

                if (firstFavorites != null)
                {
                    // Create a collection of all uni-codes we want to get
                    IEnumerable<XElement> xmlFavoritesList = from element in firstFavorites.Elements("Favorite")
                                                             select element;

                    foreach (var item in xmlFavoritesList)
                    {
                        // The lookup runs through Task.Run, so each favourite waits for its own
                        // pool-thread lookup, one after another.
                        GlyphModel tmpGlyph = await GetGlyphByIndex(item.Attribute("Unicode-Hex"));
                        if (tmpGlyph == null)
                        {
                            continue;
                        }
                        GlyphFactory.INSTANCE.FavoritesCollection.Add(tmpGlyph);
                        // Sets the glyph's flag as well as adding it to the collection, so both
                        // show the glyph as a favourite.
                        tmpGlyph.FavoriteImageVisible = true;
                    }
                }
            }
        }

        /// <summary>
        /// Linear search comparing item.Color with the given Color. The first match wins, and null
        /// means no entry matched. ColorPalette must already be loaded.
        /// </summary>
        public static HexToColorItem GetItemByColorBrush(Color pColor)
        {
            foreach (var item in ColorPalette)
            {
                if (item.Color == pColor)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Same search over the high-contrast palette.
        /// </summary>
        public static HexToColorItem GetItemHCByColorBrush(Color pColor)
        {
            foreach (var item in HCColorPalette)
            {
                if (item.Color == pColor)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Same search over the Fiori3 palette.
        /// </summary>
        public static HexToColorItem GetItemFiori3ByColorBrush(Color pColor)
        {
            foreach (var item in Fiori3ColorPalette)
            {
                if (item.Color == pColor)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Same search over the Fiori3 dark palette.
        /// </summary>
        public static HexToColorItem GetItemFiori3DarkByColorBrush(Color pColor)
        {
            foreach (var item in Fiori3DarkColorPalette)
            {
                if (item.Color == pColor)
                {
                    return item;
                }
            }
            return null;

        }

        /// <summary>
        /// Read the color palettes from the file.
        /// Valid hex colors need trespective Name(!!) attribute.
        /// </summary>
        /// <param name="root"></param>
        /// <returns></returns>
        public static async Task ReadColorPalettes(XElement root) => await Task.Run(() =>
        {
            System.Diagnostics.Debug.IndentLevel = 3;
            // Unlike the flat palettes, an existing ColorPalettes list is cleared in place, so
            // code that holds the list sees the new palettes.
            if (ColorPalettes != null)
            {
                ColorPalettes.Clear();
            }
            else
            {
                ColorPalettes = new List<ColorPalett>();
            }

            if (root != null)
            {
                // Get the first Colors node
                var firstPaletteNode = (
                     from that in root.Descendants("ColorPalettes")
                     select that).FirstOrDefault();

                if (firstPaletteNode != null)
                {
                    // Create a collection of all palettes we want to get
                    IEnumerable<XElement> xmlColorPalettes = from element in firstPaletteNode.Descendants("ColorPalett")
                                                             select element;

                    foreach (XElement xColorPalettXML in xmlColorPalettes)
                    {

                        ColorPalett colorPalette = new ColorPalett();
                        // A missing Name or URLToSpec becomes the placeholder text here instead of
                        // null, unlike the streaming path.
                        colorPalette.Name = xColorPalettXML.Attribute("Name") != null ? xColorPalettXML.Attribute("Name").Value : "No name";
                        colorPalette.URLToSpec = xColorPalettXML.Attribute("URLToSpec") != null ? xColorPalettXML.Attribute("URLToSpec").Value : "No url in XML";
                        var xColorsInPalettConfig = from that in xColorPalettXML.Descendants("Color") select that;



                        foreach (var xColorInPalettConfig in xColorsInPalettConfig)
                        {
                            if (xColorInPalettConfig != null)
                            {
                                ColorItem ci = new ColorItem();
                                // Hex and Name are both required: a missing one makes Attribute
                                // return null, and .Value then throws, which faults the task and
                                // with it the WhenAll in the tree loader.
                                ci.Hex = xColorInPalettConfig.Attribute("Hex").Value.ToString();
                                ci.Name = xColorInPalettConfig.Attribute("Name").Value.ToString();
                                colorPalette.Items.Add(ci);
                            }
                        }
                        ColorPalettes.Add(colorPalette);


                    }

                }
            }
        });

        /// <summary>
        /// Read valid colors form the file. If Error use predefined colors
        /// Valid hex colors need trespectiveName(!!) attribute.
        /// </summary>
        /// <param name="root"></param>
        /// <returns></returns>
        public static async Task ReadColorPalette(XElement root) => await Task.Run(() =>
        {
            // A new list is built on each call. Only direct Color children of the first
            // ColorPalette element are read; palettes with other names do not match, because
            // Descendants compares the full name.
            ColorPalette = new List<HexToColorItem>();

            if (root != null)
            {
                // Get the first Colors node
                var firstColorsNode = (
                     from that in root.Descendants("ColorPalette")
                     select that).FirstOrDefault();

                if (firstColorsNode != null)
                {
                    // Create a collection of all colors we want to get
                    IEnumerable<XElement> xmlColorList = from element in firstColorsNode.Elements("Color")
                                                         select element;

                    foreach (var colorElement in xmlColorList)
                    {

                        if (colorElement != null)
                        {
                            HexToColorItem color = new HexToColorItem();
                            // Hex and Name are required, with the same throwing behaviour as in
                            // ReadColorPalettes.
                            color.Hex = colorElement.Attribute("Hex").Value.ToString();
                            color.Name = colorElement.Attribute("Name").Value.ToString();
                            ColorPalette.Add(color);
                        }
                    }

                }
            }
            // An empty or absent palette falls back to a single Black "#000000" entry, so the
            // lookup methods always have something to search after this reader runs.
            if (ColorPalette.Count == 0)
            {
                HexToColorItem color = new HexToColorItem();
                color.Hex = "#000000";
                color.Name = "Black";
                ColorPalette.Add(color);
            }
        });

        /// <summary>
        /// Read valid colors for the Background form the file. If Error use predefined colors
        /// Valid hex colors need trespectiveName(!!) attribute.
        /// </summary>
        /// <param name="root"></param>
        /// <returns></returns>
        public static async Task ReadBackgroundColorPalette(XElement root) => await Task.Run(() =>
        {
            // Same pattern as ReadColorPalette, for the first BackgroundColorPalette element.
            BackgroundColorPalette = new List<HexToColorItem>();

            if (root != null)
            {
                // Get the first Colors node
                var firstColorsNode = (
                     from that in root.Descendants("BackgroundColorPalette")
                     select that).FirstOrDefault();

                if (firstColorsNode != null)
                {
                    // Create a collection of all colors we want to get
                    IEnumerable<XElement> xmlColorList = from element in firstColorsNode.Elements("Color")
                                                         select element;

                    foreach (var colorElement in xmlColorList)
                    {

                        if (colorElement != null)
                        {
                            HexToColorItem color = new HexToColorItem();
                            color.Hex = colorElement.Attribute("Hex").Value.ToString();
                            color.Name = colorElement.Attribute("Name").Value.ToString();
                            BackgroundColorPalette.Add(color);
                        }
                    }

                }
            }
            // Same single-Black fallback when nothing was read.
            if (BackgroundColorPalette.Count == 0)
            {
                HexToColorItem color = new HexToColorItem();
                color.Hex = "#000000";
                color.Name = "Black";
                BackgroundColorPalette.Add(color);
            }
        });


        /// <summary>
        /// Read valid colors form the file for the high contrast modus. If Error use predefined colors
        /// Valid hex colors need trespectiveName(!!) attribute.
        /// </summary>
        /// <param name="root"></param>
        /// <returns></returns>
        public static async Task ReadHCColorPalette(XElement root) => await Task.Run(() =>
        {
            // Same pattern, for the first HighContrastColorPalette element; the field is named
            // HCColorPalette.
            HCColorPalette = new List<HexToColorItem>();

            if (root != null)
            {
                // Get the first Colors node
                var firstColorsNode = (
                     from that in root.Descendants("HighContrastColorPalette")
                     select that).FirstOrDefault();

                if (firstColorsNode != null)
                {
                    // Create a collection of all colors we want to get
                    IEnumerable<XElement> xmlColorList = from element in firstColorsNode.Elements("Color")
                                                         select element;

                    foreach (var colorElement in xmlColorList)
                    {

                        if (colorElement != null)
                        {
                            HexToColorItem color = new HexToColorItem();
                            color.Hex = colorElement.Attribute("Hex").Value.ToString();
                            color.Name = colorElement.Attribute("Name").Value.ToString();
                            HCColorPalette.Add(color);
                        }
                    }

                }
            }
            // Same single-Black fallback when nothing was read.
            if (HCColorPalette.Count == 0)
            {
                HexToColorItem color = new HexToColorItem();
                color.Hex = "#000000";
                color.Name = "Black";
                HCColorPalette.Add(color);
            }
        });

        /// <summary>
        /// Read valid colors form the file for the Fiori3 modus. If Error use predefined colors
        /// </summary>
        /// <param name="root"></param>
        /// <returns></returns>
        public static async Task ReadFiori3ColorPalette(XElement root) => await Task.Run(() =>
        {
            // Same pattern, for the first Fiori3ColorPalette element.
            Fiori3ColorPalette = new List<HexToColorItem>();

            if (root != null)
            {
                // Get the first Colors node
                var firstColorsNode = (
                     from that in root.Descendants("Fiori3ColorPalette")
                     select that).FirstOrDefault();

                if (firstColorsNode != null)
                {
                    // Create a collection of all colors we want to get
                    IEnumerable<XElement> xmlColorList = from element in firstColorsNode.Elements("Color")
                                                         select element;

                    foreach (var colorElement in xmlColorList)
                    {

                        if (colorElement != null)
                        {
                            HexToColorItem color = new HexToColorItem();
                            color.Hex = colorElement.Attribute("Hex").Value.ToString();
                            color.Name = colorElement.Attribute("Name").Value.ToString();
                            Fiori3ColorPalette.Add(color);
                        }
                    }

                }
            }
            // Same single-Black fallback when nothing was read.
            if (Fiori3ColorPalette.Count == 0)
            {
                HexToColorItem color = new HexToColorItem();
                color.Hex = "#000000";
                color.Name = "Black";
                Fiori3ColorPalette.Add(color);
            }
        });

        /// <summary>
        /// Read valid colors form the file for the Fiori3 dark modus. If Error use predefined colors
        /// Valid hex colors need trespectiveName(!!) attribute.
        /// </summary>
        /// <param name="root"></param>
        /// <returns></returns>
        public static async Task ReadFiori3DarkColorPalette(XElement root) => await Task.Run(() =>
        {
            // Same pattern, for the first Fiori3DarkColorPalette element.
            Fiori3DarkColorPalette = new List<HexToColorItem>();

            if (root != null)
            {
                // Get the first Colors node
                var firstColorsNode = (
                     from that in root.Descendants("Fiori3DarkColorPalette")
                     select that).FirstOrDefault();

                if (firstColorsNode != null)
                {
                    // Create a collection of all colors we want to get
                    IEnumerable<XElement> xmlColorList = from element in firstColorsNode.Elements("Color")
                                                         select element;

                    foreach (var colorElement in xmlColorList)
                    {

                        if (colorElement != null)
                        {
                            HexToColorItem color = new HexToColorItem();
                            color.Hex = colorElement.Attribute("Hex").Value.ToString();
                            color.Name = colorElement.Attribute("Name").Value.ToString();
                            Fiori3DarkColorPalette.Add(color);
                        }
                    }

                }
            }
            // Same single-Black fallback when nothing was read.
            if (Fiori3DarkColorPalette.Count == 0)
            {
                HexToColorItem color = new HexToColorItem();
                color.Hex = "#000000";
                color.Name = "Black";
                Fiori3DarkColorPalette.Add(color);
            }
        });

        /// <summary>
        /// Read the change log entries from the file.
        /// </summary>
        /// <param name="root"></param>
        public static void ReadChangeLog(XElement root)
        {
            // Neither load path calls this. Entries are appended without clearing
            // ChangeLogCollection, so a second call with the same root adds every entry again.
            if (root != null)
            {
                // Get the first ChangesLog node
                var firstColorsNode = (
                     from that in root.Descendants("ChangesLog")
                     select that).FirstOrDefault();

                if (firstColorsNode != null)
                {
                    // Create a collection of all log entries we want to get
                    IEnumerable<XElement> LogList = from element in firstColorsNode.Elements("ChangeLog")
                                                    select element;

                    foreach (var logElement in LogList)
                    {
                        // Each ChangeLog needs a Log attribute; without one, .Value throws.
                        GlyphFactory.INSTANCE.ChangeLogCollection.Add(logElement.Attribute("Log").Value.ToString());
                    }

                }
            }
        }

        #endregion
        #region get Glyph from XML File / Collection

        /// <summary>
        /// Task-returning form of the UnicodeIndex lookup, used by ReadFavorites. It returns null
        /// when the key is not registered.
        /// </summary>
        private static Task<GlyphModel> GetGlyphByIndex(XAttribute xIndex)
        {
            return Task.Run(() =>
            {
                if (!GlyphFactory.INSTANCE.UnicodeIndexToGlyphModel.ContainsKey(xIndex.Value))
                {
                    return null;
                }
                return GlyphFactory.INSTANCE.UnicodeIndexToGlyphModel[xIndex.Value];
            });
        }

        /// <summary>
        /// Looks up by the attribute's value, so the attribute itself must exist.
        /// </summary>
        private static GlyphModel GetGlyphByIndexSync(XAttribute xIndex)
        {
            if (!GlyphFactory.INSTANCE.UnicodeIndexToGlyphModel.ContainsKey(xIndex.Value))
            {
                return null;
            }
            return GlyphFactory.INSTANCE.UnicodeIndexToGlyphModel[xIndex.Value];
        }

        /// <summary>
        /// String form used by the streaming path, with the value taken straight from GetAttribute.
        /// </summary>
        private static GlyphModel GetGlyphByIndexSync(string xIndex)
        {
            if (!GlyphFactory.INSTANCE.UnicodeIndexToGlyphModel.ContainsKey(xIndex))
            {
                return null;
            }
            return GlyphFactory.INSTANCE.UnicodeIndexToGlyphModel[xIndex];
        }
        #endregion
    }

}
