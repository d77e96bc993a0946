/*
 * Writes extracted tables to a new .xlsx workbook, one worksheet per table. Everything is built in
 * a temporary file, which replaces the target only after all sheets are written and the source is
 * verified again. Save creates the stylesheet once, then gives each table a frozen header row,
 * column widths, typed cells and an autofilter. Value turns each cell's text into a number or
 * string and picks a style index into the cell formats that Styles lays out. SheetName keeps names
 * unique through one case-insensitive set shared across all sheets.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace SynoDex;

internal static class ExcelWorkbookWriter
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Returns the stored text, a style index and whether the cell is numeric. For example
    /// "$1,234.50" becomes "1234.50" with style 3, and "12.5%" becomes 0.125 with style 2. Text
    /// that fails any check comes back unchanged with style 0.
    /// </summary>
    internal static (string Text, uint Style, bool Numeric) Value(string text)
    {
        string trimmed = text.Trim();
        // Dates before 1 March 1900 stay text, because Excel counts a nonexistent 29 February
        // 1900, so earlier serials would not line up with OLE automation dates.
        if (DateTime.TryParseExact(trimmed, "yyyy-MM-dd", Invariant, DateTimeStyles.None, out DateTime date) && date >= new DateTime(1900, 3, 1)) return (date.ToOADate().ToString(Invariant), 4u, true);
        // Leading zeros such as "007" do not match, so codes keep their digits as text.
        if (!Regex.IsMatch(trimmed, @"^-?[$€£]?(?:0|[1-9]\d*|[1-9]\d{0,2}(?:,\d{3})+)(?:\.\d+)?%?$")) return (text, 0u, false);
        string number = trimmed.Replace(",", "").Replace("$", "").Replace("€", "").Replace("£", "").TrimEnd('%');
        // Values with more than 15 digits stay text, since Excel holds only about 15 significant
        // digits and would round them.
        if (number.Count(char.IsDigit) > 15 || !decimal.TryParse(number, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Invariant, out decimal value)) return (text, 0u, false);
        // A currency symbol wins over a percent sign or decimal point, and plain integers get the
        // General style 0.
        uint style = (uint)(trimmed.Contains('$') ? 3 : trimmed.Contains('€') ? 5 : trimmed.Contains('£') ? 6 : trimmed.EndsWith('%') ? 2 : trimmed.Contains('.') ? 7 : 0);
        if (trimmed.EndsWith('%')) value /= 100m;
        return (value.ToString(Invariant), style, true);
    }

    internal static string SheetName(string value, HashSet<string> used)
    {
        // Replaces characters Excel forbids in sheet names and strips the quotes it rejects at
        // either end.
        string clean = Regex.Replace(value, @"[\[\]:*?/\\\x00-\x1f]", " ").Trim().Trim('\'');
        if (clean.Length == 0) clean = "Table";
        clean = clean[..Math.Min(31, clean.Length)];
        string name = clean;
        // Adds the name to used and tries " (2)", " (3)" and so on until it is new. The base is
        // shortened so the result still fits 31 characters.
        for (int n = 2; !used.Add(name); n++) { string suffix = $" ({n})"; name = clean[..Math.Min(clean.Length, 31 - suffix.Length)] + suffix; }
        return name;
    }

    internal static void Save(PdfExcelSource source, TableExtraction extraction, string path, CancellationToken cancellation = default)
    {
        if (extraction.Tables.Count == 0) throw new InvalidOperationException(PdfTableExtractor.NoTableMessage);
        // Refuses any extension other than .xlsx, and any target that is the source file itself.
        if (!Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase) || Path.GetFullPath(path).Equals(source.Path, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Save as a separate .xlsx workbook.");
        source.VerifySource(); cancellation.ThrowIfCancellationRequested();
        // The temporary file sits in the target's directory so the final move stays on the same
        // volume.
        string directory = Path.GetDirectoryName(Path.GetFullPath(path))!, temp = Path.Combine(directory, ".synodex-excel-" + Guid.NewGuid().ToString("N") + ".xlsx");
        try
        {
            // The document must be disposed before the move, because it keeps the temporary file
            // open.
            using (SpreadsheetDocument document = SpreadsheetDocument.Create(temp, SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart workbook = document.AddWorkbookPart(); workbook.Workbook = new Workbook();
                WorkbookStylesPart styles = workbook.AddNewPart<WorkbookStylesPart>(); styles.Stylesheet = Styles();
                Sheets sheets = workbook.Workbook.AppendChild(new Sheets()); HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
                foreach (ExtractedTable table in extraction.Tables)
                {
                    cancellation.ThrowIfCancellationRequested(); WorksheetPart worksheet = workbook.AddNewPart<WorksheetPart>();
                    SheetView view = new(new Pane { VerticalSplit = 1, TopLeftCell = "A2", ActivePane = PaneValues.BottomLeft, State = PaneStateValues.Frozen }) { WorkbookViewId = 0 };
                    // Every row is indexed with the first row's length, so each row must have at
                    // least that many cells.
                    Columns columns = new(); int columnCount = table.Rows[0].Length;
                    // Width is the longest text plus 3, clamped to 12–48. A 5-character column
                    // gives 8, which becomes 12.
                    for (int c = 0; c < columnCount; c++) columns.Append(new Column { Min = (uint)c + 1, Max = (uint)c + 1, Width = Math.Clamp(table.Rows.Max(r => r[c].Length) + 3, 12, 48), CustomWidth = true });
                    SheetData data = new();
                    worksheet.Worksheet = new Worksheet(new SheetViews(view), columns, data);
                    for (int r = 0; r < table.Rows.Count; r++)
                    {
                        cancellation.ThrowIfCancellationRequested(); Row row = new() { RowIndex = (uint)r + 1 };
                        for (int c = 0; c < columnCount; c++)
                        {
                            // Excel allows at most 32767 characters per cell. Any rejected cell
                            // aborts the whole save, and the finally block then deletes the
                            // temporary file.
                            string raw = table.Rows[r][c]; if (raw.Length > 32767 || !ValidXml(raw)) throw new InvalidOperationException("A cell contains unsupported text. No workbook was saved.");
                            (string text, uint style, bool numeric) = Value(raw); if (r == 0 && !numeric) (text, style, numeric) = (raw, 1u, false);
                            Cell cell = new() { CellReference = ColumnName(c + 1) + (r + 1), StyleIndex = style }; if (numeric) { cell.DataType = CellValues.Number; cell.CellValue = new CellValue(text); }
                            else { cell.DataType = CellValues.InlineString; cell.InlineString = new InlineString(new Text(text) { Space = SpaceProcessingModeValues.Preserve }); }
                            row.Append(cell);
                        }
                        data.Append(row);
                    }
                    // The filter range runs from the header to the last row, for example A1:C10.
                    worksheet.Worksheet.Append(new AutoFilter { Reference = "A1:" + ColumnName(columnCount) + table.Rows.Count });
                    worksheet.Worksheet.Save();
                    // SheetId is counted before the append, so sheets are numbered 1, 2, 3.
                    sheets.Append(new Sheet { Id = workbook.GetIdOfPart(worksheet), SheetId = (uint)(sheets.ChildElements.Count + 1), Name = SheetName(table.Name, names) });
                }
                styles.Stylesheet.Save(); workbook.Workbook.Save();
            }
            // The source is checked again just before the temporary file overwrites the target.
            source.VerifySource(); cancellation.ThrowIfCancellationRequested(); File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    private static bool ValidXml(string text)
    {
        try
        {
            XmlConvert.VerifyXmlChars(text);
            return true;
        }
        catch (XmlException)
        {
            return false;
        }
    }

    /// <summary>
    /// Converts a 1-based index to letters. 28 yields B from (27 % 26), then n becomes 1, giving
    /// "AB".
    /// </summary>
    private static string ColumnName(int n) { string value = ""; for (; n > 0; n = (n - 1) / 26) { char c = (char)('A' + (n - 1) % 26); value = c + value; } return value; }

    private static Stylesheet Styles()
    {
        // Custom formats start at id 164. The order of the cell formats below must match the style
        // numbers that Value returns.
        NumberingFormats formats = new(); string[] codes = ["0.##%", "\"$\"#,##0.00", "yyyy-mm-dd", "\"€\"#,##0.00", "\"£\"#,##0.00", "#,##0.############"];
        for (int i = 0; i < codes.Length; i++) formats.Append(new NumberingFormat { NumberFormatId = (uint)(164 + i), FormatCode = codes[i] });
        formats.Count = (uint)codes.Length;
        Fonts fonts = new(new Font { FontSize = new FontSize { Val = 11 }, FontName = new FontName { Val = "Calibri" } }, new Font { FontSize = new FontSize { Val = 11 }, FontName = new FontName { Val = "Calibri" }, Bold = new Bold(), Color = new Color { Rgb = "FFFFFFFF" } }) { Count = 2 };
        // Fills 0 and 1 are the None and Gray125 defaults Excel reserves, so the header colour is
        // fill 2.
        Fills fills = new(new Fill(new PatternFill { PatternType = PatternValues.None }), new Fill(new PatternFill { PatternType = PatternValues.Gray125 }), new Fill(new PatternFill(new ForegroundColor { Rgb = "FF173B67" }, new BackgroundColor { Indexed = 64 }) { PatternType = PatternValues.Solid })) { Count = 3 };
        CellFormats xfs = new(Format(0), Format(0, 1, 2), Format(164), Format(165), Format(166), Format(167), Format(168), Format(169)) { Count = 8 };
        return new Stylesheet(formats, fonts, fills, new Borders(new Border()) { Count = 1 }, new CellStyleFormats(new CellFormat()) { Count = 1 }, xfs, new CellStyles(new CellStyle { Name = "Normal", FormatId = 0, BuiltinId = 0 }) { Count = 1 });
    }

    internal static CellFormat Format(uint number, uint font = 0, uint fill = 0) => new(new Alignment { WrapText = true, Vertical = VerticalAlignmentValues.Top }) { NumberFormatId = number, FontId = font, FillId = fill, BorderId = 0, FormatId = 0, ApplyAlignment = true, ApplyNumberFormat = true, ApplyFont = true, ApplyFill = true };
}
