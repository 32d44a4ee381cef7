using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Security;
using NwbcGlyphIcons.Helper;

namespace NwbcGlyphIcons
{
    /// <summary>
    /// Collects typeface names and metrics for an info sheet, plus per-glyph names from the font's
    /// 'post' table. Call Init before reading any member; until then every field and property is
    /// null or zero.
    /// </summary>
    public class TTFMetaData
    {
        #region Fields

        public float EmHeightPixels;

        public float AscentPixels;

        public float DescentPixels;

        public float CellHeightPixels;

        public float InternalLeadingPixels;

        public float LineSpacingPixels;

        public float ExternalLeadingPixels;

        public float RelTop;

        public float RelBaseline;

        public float RelBottom;

        public FlowDocument InfoDocument;

        public string FontDesigner;

        public double FontBasline;

        private string[] glyphNames;

        #endregion

        #region Properties

        public string FontVersionStr { get; set; }

        public string FontFamilyName { get; set; }

        public int FontNumberOfGlyphs { get; set; }

        public string FontFace { get; set; }

        public string FontDescription { get; set; }

        public string FontCopyright { get; set; }

        public string FontWin32FamilyNames { get; set; }

        public string FontWin32FaceNames { get; set; }

        public string FontLicense { get; set; }

        public string FontURI { get; set; }

        public double FontBaseLine { get; set; }

        public double FontCapsHeight { get; set; }

        public double FontHeight { get; set; }

        public double FontXHeight { get; set; }

        public string FontSampleText { get; set; }

        #endregion

        /// <summary>
        /// Fills everything in this order. FontFamilyName is set twice: first from the en-US family
        /// name, then overwritten here with the family's Source. ReadGlyphTypeFaceInfo contains no
        /// await, so its task is already complete and the rest still runs on the calling thread
        /// despite ConfigureAwait(false).
        /// </summary>
        public async Task Init(FontFamily aFontFamily)
        {
            await this.ReadGlyphTypeFaceInfo(aFontFamily).ConfigureAwait(false);
            this.ReadTruetypeFont(aFontFamily);
            this.FontFamilyName = aFontFamily.Source.ToString();
        }

        /// <summary>
        /// Only the first typeface is used; a family with none makes ElementAt throw. Each name is
        /// looked up for en-US only. On a miss TryGetValue sets name to null, so the matching
        /// property becomes null. Without a glyph typeface, InfoDocument is an empty document
        /// rather than null.
        /// </summary>
        private async Task ReadGlyphTypeFaceInfo(FontFamily aFontFamily)
        {
            if (aFontFamily.GetTypefaces().ElementAt(0).TryGetGlyphTypeface(out var tfc))
            {
                Table t = new Table();
                t.CellSpacing = 3;
                // Create 2 columns and add them to the table's Columns collection.
                TableColumn tableColumn1 = new TableColumn();
                tableColumn1.Width = new GridLength(1.5, GridUnitType.Star);
                t.Columns.Add(tableColumn1);
                TableColumn tableColumn2 = new TableColumn();
                tableColumn2.Width = new GridLength(3.2, GridUnitType.Star);
                t.Columns.Add(tableColumn2);

                t.FontFamily = new FontFamily("Segoe UI");
                t.FontSize = 12.0d;
                t.Foreground = Brushes.LightGray;

                CultureInfo currentCulture = CultureInfo.GetCultureInfoByIetfLanguageTag("en-US");
                string name = string.Empty;
                tfc.VersionStrings.TryGetValue(currentCulture, out name);
                this.FontVersionStr = name;
                tfc.FamilyNames.TryGetValue(currentCulture, out name);
                this.FontFamilyName = name;
                try
                {
                    this.FontURI = tfc.FontUri.ToString();
                }
                catch (SecurityException)
                {
                    // Get this for user-install fonts in MemoryStreams -- leave FontURI unset
                }
                this.FontNumberOfGlyphs = tfc.GlyphCount;
                tfc.FaceNames.TryGetValue(currentCulture, out name);
                this.FontFace = name;
                tfc.Descriptions.TryGetValue(currentCulture, out name);
                this.FontDescription = name;
                tfc.Win32FamilyNames.TryGetValue(currentCulture, out name);
                this.FontWin32FamilyNames = name;
                tfc.Win32FaceNames.TryGetValue(currentCulture, out name);
                this.FontWin32FaceNames = name;
                tfc.LicenseDescriptions.TryGetValue(currentCulture, out name);
                this.FontLicense = name;

                this.FontBaseLine = tfc.Baseline;
                this.FontCapsHeight = tfc.CapsHeight;
                this.FontHeight = tfc.Height;
                this.FontXHeight = tfc.XHeight;
                tfc.SampleTexts.TryGetValue(currentCulture, out name);
                this.FontSampleText = name;

                foreach (var c in tfc.Copyrights)
                {
                    FontCopyright += c.Value;
                }

                // FontDesigner starts as null, which string concatenation treats as empty. All
                // cultures' designer names are joined with no separator.
                foreach (var designer in tfc.DesignerNames)
                {
                    FontDesigner += designer.Value;
                }

                TableRowGroup tableRowGroup = new TableRowGroup();
                AddTableRow(tableRowGroup, "Family:", tfc.FamilyNames);
                AddTableRow(tableRowGroup, "Face:", tfc.FaceNames);
                AddTableRow(tableRowGroup, "Description:", tfc.Descriptions);
                AddTableRow(tableRowGroup, "Version:", tfc.VersionStrings);
                AddTableRow(tableRowGroup, "Copyright:", tfc.Copyrights);
                AddTableRow(tableRowGroup, "Trademark:", tfc.Trademarks);
                AddTableRow(tableRowGroup, "Manufacturer:", tfc.ManufacturerNames);
                AddTableRow(tableRowGroup, "Designer:", tfc.DesignerNames);
                AddTableRow(tableRowGroup, "Designer URL:", tfc.DesignerUrls);
                AddTableRow(tableRowGroup, "Vendor URL:", tfc.VendorUrls);
                AddTableRow(tableRowGroup, "Win32 Family:", tfc.Win32FamilyNames);
                AddTableRow(tableRowGroup, "Win32 Face:", tfc.Win32FaceNames);
                AddTableRow(tableRowGroup, "Licence:", tfc.LicenseDescriptions);
                try
                {
                    AddTableRow(tableRowGroup, "Font File URI:", tfc.FontUri.ToString());
                }
                catch (SecurityException)
                {
                    // Get this for user-install fonts in MemoryStreams -- ignore it
                }

                t.RowGroups.Add(tableRowGroup);

                this.InfoDocument = new FlowDocument(t);
            }
            else
            {
                this.InfoDocument = new FlowDocument();
            }

        }

        /// <summary>
        /// Adds a two-cell row: the label in its own brush, the value in the table's foreground.
        /// The colour string is parsed again for every row.
        /// </summary>
        private void AddTableRow(TableRowGroup rowGroup, string leftText, string rightText)
        {
            TableRow row = new TableRow();
            var b = new System.Windows.Media.SolidColorBrush();
            b.Color = (Color)ColorConverter.ConvertFromString("#008f84");
            var p = new Paragraph(new Run(leftText));
            p.Foreground = b;
            row.Cells.Add(new TableCell(p));
            row.Cells.Add(new TableCell(new Paragraph(new Run(rightText))));
            rowGroup.Rows.Add(row);
        }

        private void AddTableRow(TableRowGroup rowGroup, string leftText, IDictionary<CultureInfo, string> rightStrings)
        {
            string rightText = NameDictionaryHelper.GetDisplayName(rightStrings);
            this.AddTableRow(rowGroup, leftText, rightText);
        }

        /// <summary>
        /// Reads glyph names from a format 2 'post' table. The font must be reachable through
        /// Application.GetResourceStream from its FontUri. Any early return leaves glyphNames null,
        /// so GetGlyphName then returns "" for every index.
        /// </summary>
        private void ReadTruetypeFont(FontFamily aFontFamily)
        {


            Stream aStream = null;
            if (aFontFamily.GetTypefaces().ElementAt(0).TryGetGlyphTypeface(out var tfc))
            {
                aStream = Application.GetResourceStream(tfc.FontUri).Stream;
            }
            else
            {
                MessageBox.Show(String.Format("Could not find font: {0} BaseUri = '{1}'", aFontFamily.Source.ToString(), aFontFamily.BaseUri));
                return;
            }

            // Reader for stream
            BinaryReader reader = new BinaryReader(aStream);

            #region Read offset table

            // Marshall the header into a struct
            int offsetTableSize = Marshal.SizeOf(typeof(TT_OFFSET_TABLE));
            // Font files store integers big-endian, while BinaryReader and the marshalled struct
            // read little-endian on Windows, so the bytes are swapped first. The offset table
            // holds only 16-bit fields, and swapping each byte pair restores those exactly.
            byte[] buffer = reader.ReadBytes(offsetTableSize);
            buffer = BigEndian(buffer);
            IntPtr headerBuffer = Marshal.AllocHGlobal(buffer.Length);
            Marshal.Copy(buffer, 0, headerBuffer, buffer.Length);
            // A TrueType file starts with version 0x00010000, which reads here as major 1, minor
            // 0. Any other value, such as 'OTTO' for CFF outlines, stops reading with no names.
            TT_OFFSET_TABLE offsetTable = (TT_OFFSET_TABLE)Marshal.PtrToStructure(headerBuffer, typeof(TT_OFFSET_TABLE));
            Marshal.FreeHGlobal(headerBuffer);

            // Check for version
            if (offsetTable.uMajorVersion != 1 || offsetTable.uMinorVersion != 0)
            {
                // Cancel out
                return;
            }

            #endregion

            #region Read the table directories to search for the 'post' table.

            bool bFound = false;
            TT_TABLE_DIRECTORY tblDir = new TT_TABLE_DIRECTORY();

            // Search for table index
            for (int i = 0; i < offsetTable.uNumOfTables; i++)
            {
                // Read the table from the file
                int tblSize = Marshal.SizeOf(typeof(TT_TABLE_DIRECTORY));
                // Directory records skip BigEndian, because swapping byte pairs would turn the tag
                // "post" into "opts". The tag chars marshal as one byte each, since sequential
                // structs default to ANSI, so a record is 16 bytes. Only the matching record's
                // 32-bit offset and length are byte-reversed.
                buffer = reader.ReadBytes(tblSize);
                headerBuffer = Marshal.AllocHGlobal(buffer.Length);
                Marshal.Copy(buffer, 0, headerBuffer, buffer.Length);
                tblDir = (TT_TABLE_DIRECTORY)Marshal.PtrToStructure(headerBuffer, typeof(TT_TABLE_DIRECTORY));
                Marshal.FreeHGlobal(headerBuffer);
                StringBuilder t = new StringBuilder();
                t.Append(tblDir.Tag1);
                t.Append(tblDir.Tag2);
                t.Append(tblDir.Tag3);
                t.Append(tblDir.Tag4);
                if (t.ToString() == "post")
                {
                    bFound = true;
                    byte[] b1 = BitConverter.GetBytes(tblDir.uLength);
                    byte[] b2 = BitConverter.GetBytes(tblDir.uOffset);
                    Array.Reverse(b1);
                    Array.Reverse(b2);
                    tblDir.uLength = BitConverter.ToUInt32(b1, 0);
                    tblDir.uOffset = BitConverter.ToUInt32(b2, 0);
                    break;
                }
            }
            #endregion

            #region
            // Check if the 'post' table was found
            if (bFound)
            {
                bFound = false;

                // Table offsets count from the start of the font file, so the stream must begin
                // there.
                reader.BaseStream.Position = Convert.ToUInt32(tblDir.uOffset);

                // Marshall the header into a struct
                buffer = reader.ReadBytes(Marshal.SizeOf(typeof(TT_POST_TABLE_HEADER)));
                buffer = BigEndian(buffer);
                headerBuffer = Marshal.AllocHGlobal(buffer.Length);
                Marshal.Copy(buffer, 0, headerBuffer, buffer.Length);
                // The header is 34 bytes: the 32-byte post header plus numberOfGlyphs. Only the
                // 16-bit fields used are exact after pairwise swapping. Version 2.0 is stored as
                // 0x00020000, so its upper half is 2.
                TT_POST_TABLE_HEADER tt_post_table_header = (TT_POST_TABLE_HEADER)Marshal.PtrToStructure(headerBuffer, typeof(TT_POST_TABLE_HEADER));
                Marshal.FreeHGlobal(headerBuffer);

                // Check it it's a format 2 truetype, else ignore it  
                if (tt_post_table_header.MajVersion != 2) return;

                // Find number of glyphs
                int nGlyphs = tt_post_table_header.numberOfGlyphs;

                // Retrieve array of indexes of customGlyphs
                int[] customGlyphs = new int[nGlyphs];
                // One big-endian 16-bit name index follows per glyph. Indexes below 258 select
                // names from the standard Macintosh glyph order. Indexes of 258 and above point
                // into the Pascal-string list that follows.
                int maxCGlyph = 0;
                for (int i = 0; i < nGlyphs; ++i)
                {
                    // Retrieve index
                    int iGlyphIndex = BitConverter.ToUInt16(BigEndian(reader.ReadBytes(2)), 0);
                    customGlyphs[i] = iGlyphIndex;

                    // Update max index if larger
                    maxCGlyph = Math.Max(maxCGlyph, iGlyphIndex);
                }

                // Retrieve glyph names IF there are any
                // This array will only be (maxCGlyph - 258 + 1) big since
                // post table only lists unique glyph names in the font
                String[] glyphNames = null;
                if (maxCGlyph >= 258)
                {
                    // Example: a largest index of 260 reads three names, for indexes 258, 259 and
                    // 260. Slots stay null when the stream ends early or a length is zero.
                    glyphNames = new String[maxCGlyph - 258 + 1];
                    // Retrieve glyphs according to the array size
                    for (int i = 0; i < (maxCGlyph - 258 + 1); ++i)
                    {
                        // We are at the end of the stream, break out
                        if (reader.BaseStream.Position >= reader.BaseStream.Length) break;

                        // NOTE: the first byte of the name is the 1 byte length
                        int nNameLength = reader.ReadByte();

                        // Only add name if not the empty string
                        if (nNameLength > 0)
                        {
                            // ReadChars decodes with the reader's default UTF-8, which reads ASCII
                            // names at one byte per char.
                            String sGlyphName = new String(reader.ReadChars(nNameLength));
                            glyphNames[i] = sGlyphName;
                        }
                    }

                    // Each glyph has a secific index, we read all customGlyphs,
                    // so now apply them to their real place
                    this.glyphNames = new String[nGlyphs];
                    // The result is indexed by glyph id. Standard-order glyphs get "" rather than
                    // their standard name.
                    for (int i = 0; i < nGlyphs; ++i)
                    {
                        int iIndex = customGlyphs[i];
                        // If this index is part of the mac standard glyphs, set empty
                        if (iIndex < 258) this.glyphNames[i] = "";
                        // Else if this glyph has index within the glyphName array ranges
                        else if (iIndex >= 258 && iIndex <= 32767)
                        {
                            // iIndex is at most maxCGlyph, so iIndex - 258 falls within the array.
                            // An index above 32767, reserved by the format, stops the loop and
                            // leaves later glyphs null.
                            this.glyphNames[i] = glyphNames[iIndex - 258];
                        }
                        // Ignore else (this index is reserved for further use)
                        else break;

                    }
                }




            }
            #endregion
        }

        // Retrieve glyph name at index, useful for e.g. iGlyphIndex
        public string GetGlyphName(int index)
        {
            // Returns "" for a negative or out-of-range glyph id, or when no names were read. A
            // glyph whose name slot stayed null returns null.
            if (glyphNames != null && index >= 0 && index < glyphNames.Length)
                return glyphNames[index];
            return "";
        }




        // Converts data from little to big endian or vice versa
        private byte[] BigEndian(byte[] bLittle)
        {
            // Swaps each byte pair so 16-bit values read correctly: {0x01, 0x02} becomes {0x02,
            // 0x01}, read little-endian as 0x0102. An odd trailing byte is not copied and stays 0.
            byte[] bBig = new byte[bLittle.Length];
            for (int i = 0; i < bLittle.Length - 1; i += 2)
            {
                // Retrieve bytes in little endian
                byte b0 = bLittle[i];
                byte b1 = bLittle[i + 1];

                // Reverse order
                bBig[i] = b1;
                bBig[i + 1] = b0;
            }
            return bBig;
        }

        #region Structs
        // Post table header struct
        [StructLayout(LayoutKind.Sequential, Pack = 1)]        // Pack = 1 to make sure no padding is done
        private struct TT_POST_TABLE_HEADER
        {
            public Int16 MajVersion;
            public Int16 MinVersion;
            public Int32 ItalicAngle;
            public UInt16 UnderLinePos;
            public UInt16 underlineThickness;
            public UInt32 isFixedPitch;
            public UInt32 minMemType42;
            public UInt32 maxMemType42;
            public UInt32 minMemType1;
            public UInt32 maxMemType1;
            public UInt16 numberOfGlyphs;
        }
        // Offset table struct for reference and of the subtables
        [StructLayout(LayoutKind.Sequential, Pack = 1)]        // Pack = 1 to make sure no padding is done
        private struct TT_OFFSET_TABLE
        {
            public UInt16 uMajorVersion;
            public UInt16 uMinorVersion;
            public UInt16 uNumOfTables;
            public UInt16 uSearchRange;
            public UInt16 uEntrySelector;
            public UInt16 uRangeShift;
        }
        // Table directory struct
        [StructLayout(LayoutKind.Sequential, Pack = 1)]        // Pack = 1 to make sure no padding is done
        private struct TT_TABLE_DIRECTORY
        {
            // NOTE: tag will occupy 4 bytes when read from filestream:
            // And are therefor marked as such and must be read as four bytes
            public char Tag1;
            public char Tag2;
            public char Tag3;
            public char Tag4;
            public UInt32 uCheckSum;
            public UInt32 uOffset;
            public UInt32 uLength;
        }
        // NameRecord struct
        [StructLayout(LayoutKind.Sequential, Pack = 1)]        // Pack = 1 to make sure no padding is done
        private struct TT_NAME_RECORD
        {
            public UInt16 uPlatformID;
            public UInt16 uEncodingID;
            public UInt16 uLanguageID;
            public UInt16 uNameID;
            public UInt16 uStringLength;
            public UInt16 uStringOffset;
        }
        // NameTable header struct
        [StructLayout(LayoutKind.Sequential, Pack = 1)]        // Pack = 1 to make sure no padding is done
        private struct TT_NAME_TABLE_HEADER
        {
            public UInt16 uFSelector;
            public UInt16 uNRCount;
            public UInt16 uStorageOffset;
        }
        #endregion
    }
}
