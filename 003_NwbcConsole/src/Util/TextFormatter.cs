/*
 * Renders TextRow lists under ColumnHeader definitions, either as a CSV file or as a bordered
 * console table. DoTableOut sizes columns in two passes. Fixed columns keep their Width, and
 * flexible ones first share the window width that is left. Flexible columns whose widest cell fits
 * that share become fixed, and the share is then recomputed for the rest. The headers are changed
 * by this layout, so they keep the computed widths afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using com.sap.nw.nwbc.util;
using NwbcConsole.BaseConsole;

namespace NwbcConsole.Util
{
    public class TextFormatter
    {
        #region Methods

        /// <summary>
        /// Builds the whole CSV in one string: the header texts, then the first headers.Count
        /// columns of each row, so every row needs at least that many. A value containing a comma
        /// is wrapped in double quotes. Each line drops its trailing separator and ends with \r\n.
        /// The file is overwritten and the text is echoed to the console.
        /// </summary>
        public static void DoCSVOut(string fileName, List<ColumnHeader> headers, List<TextRow> rows)
        {
            BcConsole.WriteLine("Prepare data...");
            BcConsole.WriteLine();
            string csvLine = "";
            foreach (ColumnHeader header in headers)
            {
                csvLine += header.Text + ",";
            }
            csvLine = csvLine.TrimEnd(',') + "\r\n";
            for (int i = 0; i < rows.Count; i++)
            {
                for (int k = 0; k < headers.Count; k++)
                {
                    string csvText = rows[i].Columns[k];
                    csvLine += csvText.Contains(",") ? "\"" + csvText + "\"," : (csvText + ",");
                }
                csvLine = csvLine.TrimEnd(',') + "\r\n";
            }
            File.WriteAllText(fileName, csvLine);
            BcConsole.WriteLine(csvLine);
            BcConsole.WriteLine("Data successfully written to " + fileName);
        }

        public static void DoTableOut(List<ColumnHeader> headers, List<TextRow> rows)
        {
            int flexCount = 0;
            int consumedWith = headers.Count + 1; // Count of spaces in row string plus visible '|'
            string line = "-";
            int flexZoneWith = 0;

            foreach (ColumnHeader header in headers)
            {
                if (header.Flexible)
                {
                    flexCount++;
                }
                consumedWith += header.Width;
            }

            if (flexCount > 0)
            {
                // Example: a window width of 80 with one fixed column of width 6 and one flexible
                // column gives consumed 3 + 6 = 9, so the share is (80 - 2 - 9) / 1 = 69.
                flexZoneWith = (Console.WindowWidth - 2 - consumedWith) / flexCount;
            }

            // Determine the max width of each row since we may us variable length columns
            for (int i = 0; i < rows.Count; i++)
            {
                for (int k = 0; k < headers.Count; k++)
                {
                    // MaxTextWidth only grows. It ends as the larger of the header text length and
                    // the longest cell plus 2 padding spaces. Each row needs a value for every
                    // header.
                    headers[k].SetMaxTextWidth(rows[i].Columns[k].Length + 2); // Min 1 space before and after the text
                }
            }

            // Recalculate with table header and all rows
            flexCount = 0;
            consumedWith = headers.Count + 1;
            foreach (ColumnHeader header in headers)
            {
                if (header.Flexible)
                {
                    // A flexible column whose widest cell fits the first-pass share becomes fixed
                    // at that width, leaving more room for the others. In the example, a longest
                    // name of 10 gives 12 <= 69, so that column is fixed at 12 and no flexible
                    // column remains.
                    if (header.MaxTextWidth > flexZoneWith)
                    {
                        flexCount++;
                    }
                    else
                    {
                        header.Width = header.MaxTextWidth;
                        header.Flexible = false;
                    }
                }
                consumedWith += header.Width;
            }

            if (flexCount > 0)
            {
                // The share is kept at no less than 2, the room taken by the two padding spaces.
                flexZoneWith = Math.Max(2, (Console.WindowWidth - 2 - consumedWith) / flexCount);
            }

            string header_line = "|";
            string header_underline = "|";

            foreach (ColumnHeader header in headers)
            {
                // A flexible column takes the smaller of the share and its widest cell. Each
                // column renders as colWidth characters plus one '|', so a line's length equals
                // consumedWith.
                int colWidth = header.Flexible ? Math.Min(flexZoneWith, header.MaxTextWidth) : header.Width;
                header_line += " " + header.Text.PadRightOrTruncRight(colWidth - 2) + " |";
                header_underline += line.PadRight(Math.Max(colWidth, 0), '-') + "+";
            }

            // The last separator becomes '|', so the underline closes the same way the header line
            // does.
            header_underline = header_underline.TrimEnd('+') + "|";

            BcConsole.WriteLine(header_line);
            BcConsole.WriteLine(header_underline);

            for (int i = 0; i < rows.Count; i++)
            {
                // The color is reset for each row, so only highlighted rows print in white.
                Console.ResetColor();
                string row_line = "|";
                for (int k = 0; k < headers.Count; k++)
                {
                    // Needs special handling for add/remove space before and after the column text.
                    // .PadRight counts with left and write space so we use .PadRight -2.
                    // Process as followed:
                    // 1. table line with left and write space " column al " is 12 characters
                    // 2. .PadRight(12-2) != 12 as expected
                    // 3. plus one space left and write = 12
                    string columnText = rows[i].Columns[k];
                    int colWidth = headers[k].Flexible ? Math.Min(flexZoneWith, headers[k].MaxTextWidth) : headers[k].Width;
                    // Flexible cells go through PadRightOrTruncMiddle and fixed ones through
                    // PadRightOrTruncRight, both sized to colWidth - 2 between one space on each
                    // side.
                    row_line += headers[k].Flexible
                        ? " " + columnText.PadRightOrTruncMiddle(colWidth - 2) + " "
                        : " " + columnText.PadRightOrTruncRight(colWidth - 2) + " ";
                    row_line += "|";
                }

                if (rows[i].Highlighted)
                {
                    Console.ForegroundColor = ConsoleColor.White;
                }

                BcConsole.WriteLine(row_line);
            }
            // The header underline is reused as the closing border.
            BcConsole.WriteLine(header_underline);
        }

        #endregion
    }

    /// <summary>
    /// A Width of 0 marks the column as flexible. DoTableOut may later set Width and clear
    /// Flexible.
    /// </summary>
    public class ColumnHeader
    {
        #region Fields

        public string Text;
        public int Width;
        public bool Flexible;
        public int MaxTextWidth;

        #endregion

        #region Constructors

        public ColumnHeader(string text, int width = 0)
        {
            Text = text;
            Width = width;
            Flexible = width == 0;
            MaxTextWidth = Text.Length;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Keeps the largest value seen and ignores smaller ones.
        /// </summary>
        public void SetMaxTextWidth(int maxTextWidth)
        {
            if (maxTextWidth > MaxTextWidth)
            {
                MaxTextWidth = maxTextWidth;
            }
        }

        #endregion
    }

    public class TextRow
    {
        #region Fields

        public List<string> Columns;
        public bool Highlighted;

        #endregion

        #region Constructors

        /// <summary>
        /// highlighted comes first because columns is a params array. For example, new
        /// TextRow(true, "a", "b") makes a highlighted row with two cells.
        /// </summary>
        public TextRow(bool highlighted = false, params string[] columns)
        {
            Columns = new List<string>();
            Columns.AddRange(columns);
            Highlighted = highlighted;
        }

        #endregion
    }
}
