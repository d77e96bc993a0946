/*
 * Finds tables in the text layer of chosen PDF pages and returns them as grids of strings. Extract
 * opens the document once and walks the distinct pages in ascending order. For each page it turns
 * the words into boxes whose y grows down the page and hands them to Detect, which groups words
 * into rows, merges nearby words into cells and cuts the rows into blocks. AddBlock then works out
 * the column cuts and fills each row. A table that repeats the previous page's header is joined to
 * it, and pages with no text or no table are reported separately.
 */
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;

namespace SynoDex;

/// <summary>
/// Both page arrays hold 1-based page numbers as Extract records them, so Notice prints them as
/// they are.
/// </summary>
internal sealed record TableExtraction(List<ExtractedTable> Tables, int[] NoTextPages, int[] NoTablePages)
{
    /// <summary>
    /// Each optional sentence appears only when its array is non-empty.
    /// </summary>
    internal string Notice =>
        $"{Tables.Count} table(s) detected. Review rows and columns before saving."
        + (NoTextPages.Length > 0 ? " No readable text on page(s) " + string.Join(", ", NoTextPages) + ". Run OCR PDF first for scanned pages, then extract again." : "")
        + (NoTablePages.Length > 0 ? " No structured table on page(s) " + string.Join(", ", NoTablePages) + "." : "");

    /// <summary>
    /// Returns 0-based page indexes: "" selects every page, anything else follows MarkRange's
    /// page-range rule ("1-3,5" with 10 pages gives [0,1,2,4]).
    /// </summary>
    internal static int[] ParseRange(string text, int pageCount) => new MarkRange(text.Length == 0 ? "All pages" : "Page range", text).Resolve(pageCount, -1);

    /// <summary>Drops spaces and reads typographic dashes as hyphens: "1 – 3, 5" becomes "1-3,5".</summary>
    internal static string NormalizeRange(string text) => string.Concat(text.Where(c => !char.IsWhiteSpace(c))).Replace('–', '-').Replace('—', '-');
}

internal static class PdfTableExtractor
{
    internal const string NoTableMessage =
        "No structured table data was detected in this PDF. Try another page, or run OCR first if scanned.";
    internal const string ScannedMessage =
        "This PDF contains no readable text on the selected pages. Run OCR PDF first for scanned pages, "
        + "then convert the searchable PDF to Excel.";

    internal static TableExtraction Extract(
        PdfExcelSource source,
        int[] pages,
        IProgress<string>? progress = null,
        CancellationToken cancellation = default)
    {
        // The check is on 0-based indexes before the document opens; duplicate indexes pass here
        // and are collapsed by Distinct below.
        if (pages.Length == 0 || pages.Any(p => p < 0 || p >= source.PageCount))
            throw new InvalidOperationException("Select valid PDF pages.");
        var tables = new List<ExtractedTable>();
        var emptyPages = new List<int>();
        var noTablePages = new List<int>();
        using var document = PdfDocument.Open(source.Bytes);
        // Ascending order matters for the continuation check, which compares a page's table with
        // the one that ended on the page just before.
        foreach (var index in pages.Distinct().Order())
        {
            cancellation.ThrowIfCancellationRequested();
            progress?.Report($"Analyzing page {index + 1} of {source.PageCount}…");
            var page = document.GetPage(index + 1);
            if (page.Letters.Count > 50_000)
                throw new InvalidOperationException("A page contains too much text. Try a smaller document.");
            // PDF y grows upward, so negating Top and Bottom makes y grow down the page, which the
            // row sorting in Detect relies on. Words with blank text, non-finite coordinates or no
            // width or height are dropped.
            var words = page.GetWords(NearestNeighbourWordExtractor.Instance)
                .Select(w => new Box(w.Text, w.BoundingBox.Left, w.BoundingBox.Right, -w.BoundingBox.Top, -w.BoundingBox.Bottom))
                .Where(w => !string.IsNullOrWhiteSpace(w.Text) && double.IsFinite(w.Left) && double.IsFinite(w.Top) && w.Right > w.Left && w.Bottom > w.Top)
                .ToList();
            // A page with no usable words counts as having no readable text and is not searched
            // for tables.
            if (words.Count == 0)
            {
                emptyPages.Add(index + 1);
                continue;
            }
            var detected = Detect(words, index + 1, cancellation);
            if (detected.Count == 0)
                noTablePages.Add(index + 1);
            foreach (var table in detected)
            {
                // The join also needs this page to yield a single table, exactly one table ending
                // on the previous page, a header containing a letter, and every column left edge
                // within 8 points: edges 50 and 56 match, 50 and 59 do not.
                var previous = tables.LastOrDefault();
                // Table continued from the previous page: rejoin when the next
                // block opens with the same header row and the same column grid.
                if (detected.Count == 1 && tables.Count(t => t.LastPage == index) == 1
                    && previous != null && previous.LastPage == index
                    && previous.Rows[0].SequenceEqual(table.Rows[0])
                    && previous.Rows[0].Any(s => s.Any(char.IsLetter))
                    && previous.Boundaries.Length == table.Boundaries.Length
                    && previous.Boundaries.Zip(table.Boundaries).All(p => Math.Abs(p.First - p.Second) < 8))
                {
                    // The new block's repeated header row is skipped, and LastPage moves forward
                    // so a third page can chain on the same way.
                    tables[^1] = previous with
                    {
                        Rows = previous.Rows.Concat(table.Rows.Skip(1)).ToList(),
                        LastPage = index + 1,
                    };
                    continue;
                }
                // Only tables that are kept get a number, so joined continuations use none.
                tables.Add(table with { Name = $"Table {tables.Count + 1}" });
            }
            // Limits are checked against running totals after each page. The cell count is summed
            // as long so that rows times columns cannot overflow int.
            if (tables.Count > 200 || tables.Sum(t => (long)t.Rows.Count * t.Rows[0].Length) > 200_000)
                throw new InvalidOperationException("Too much table data. Select fewer pages.");
        }
        cancellation.ThrowIfCancellationRequested();
        return new TableExtraction(tables, emptyPages.ToArray(), noTablePages.ToArray());
    }

    private sealed record Box(string Text, double Left, double Right, double Top, double Bottom);
    private sealed record Line(List<Box> Cells, double Top, double Height);

    private static List<ExtractedTable> Detect(List<Box> words, int page, CancellationToken cancellation)
    {
        // ElementAt(Count/2) picks the median height, the upper middle one for an even count;
        // every threshold below scales from it.
        var height = words.Select(w => w.Bottom - w.Top).Order().ElementAt(words.Count / 2);
        var tolerance = Math.Max(2.0, height * .45);
        var rows = new List<List<Box>>();
        foreach (var word in words.OrderBy(w => (w.Top + w.Bottom) / 2).ThenBy(w => w.Left))
        {
            cancellation.ThrowIfCancellationRequested();
            // Halving the summed edges compares vertical centres with the row's first word: with
            // tolerance 4.5, centres 100 and 104 share a row, while 100 and 105 do not.
            if (rows.Count == 0 || Math.Abs(rows[^1][0].Top + rows[^1][0].Bottom - word.Top - word.Bottom) / 2 > tolerance)
                rows.Add([]);
            rows[^1].Add(word);
        }
        var result = new List<ExtractedTable>();
        var block = new List<Line>();
        var lines = rows.Select(row =>
        {
            var cells = new List<Box>();
            foreach (var word in row.OrderBy(w => w.Left))
                if (cells.Count == 0 || word.Left - cells[^1].Right > Math.Max(9, height * 1.2))
                    cells.Add(word);
                else
                {
                    var last = cells[^1];
                    cells[^1] = last with { Text = last.Text + " " + word.Text, Right = Math.Max(last.Right, word.Right), Top = Math.Min(last.Top, word.Top), Bottom = Math.Max(last.Bottom, word.Bottom) };
                }
            return new Line(cells, row.Min(w => w.Top), height);
        }).ToList();
        foreach (var line in lines)
        {
            // Lines with fewer than two cells end the current block.
            if (line.Cells.Count < 2)
            {
                Flush();
                continue;
            }
            if (block.Count > 0)
            {
                var previous = block[^1];
                // A jump between line tops larger than max(32, 3.5 × height), which is 35 for
                // height 10, also ends the block.
                if (line.Top - previous.Top > Math.Max(32, height * 3.5))
                    Flush();
            }
            block.Add(line);
        }
        Flush();
        return result;

        // Blocks of fewer than three lines are dropped. AddBlock keeps only new arrays built from
        // the lines, so clearing the list afterwards does not change tables already added.
        void Flush()
        {
            if (block.Count >= 3) AddBlock(block, page, result);
            block.Clear();
        }
    }

    private static void AddBlock(List<Line> lines, int page, List<ExtractedTable> output)
    {
        // Recursive calls can pass fewer lines, so the minimum is checked again here.
        if (lines.Count < 3) return;
        var columns = lines.Max(l => l.Cells.Count);
        if (columns > 32) return;
        var complete = lines.Where(l => l.Cells.Count == columns).ToList();
        // At least three lines, and 60% of all lines, must have the full column count; 5 lines
        // need 3.
        if (complete.Count < 3 || complete.Count < lines.Count * .6) return;
        var cuts = new double[columns - 1];
        for (var c = 0; c < columns - 1; c++)
        {
            // Each cut lies halfway between column c's rightmost end and column c+1's leftmost
            // start across the complete lines; a gap under 5 points rejects the block.
            var columnRight = complete.Max(l => l.Cells[c].Right);
            var nextColumnLeft = complete.Min(l => l.Cells[c + 1].Left);
            if (nextColumnLeft - columnRight < 5) return;
            cuts[c] = (columnRight + nextColumnLeft) / 2;
        }
        // An inner gap far wider than the others means two tables stand side by side;
        // each half is handled as a block of its own.
        var gaps = Enumerable.Range(0, columns - 1)
            .Select(c => complete.Min(l => l.Cells[c + 1].Left) - complete.Max(l => l.Cells[c].Right)).ToArray();
        // Only inner gaps can split a block. With gaps 20, 120, 20, the middle gap exceeds both 90
        // and 2.5 × 20 = 50, so the block splits at it.
        for (var c = 1; c < columns - 2; c++)
            if (gaps[c] > 90 && gaps[c] > gaps.Where((_, i) => i != c).Average() * 2.5)
            {
                // Cells crossing the split cut go into neither half. Lines left with fewer than
                // two cells are dropped, and each half passes through every check again.
                AddBlock(lines.Select(l => l with { Cells = l.Cells.Where(b => b.Right < cuts[c]).ToList() }).Where(l => l.Cells.Count >= 2).ToList(), page, output);
                AddBlock(lines.Select(l => l with { Cells = l.Cells.Where(b => b.Left > cuts[c]).ToList() }).Where(l => l.Cells.Count >= 2).ToList(), page, output);
                return;
            }
        var rows = new List<string[]>();
        foreach (var line in lines)
        {
            var row = Enumerable.Repeat("", columns).ToArray();
            foreach (var box in line.Cells)
            {
                // One cell crossing a cut, or two cells falling in the same column, discards the
                // whole block.
                if (cuts.Any(cut => box.Left < cut && box.Right > cut)) return;
                // A cell's column is the number of cuts to the left of its Left edge, so in
                // shorter lines the unfilled columns stay empty strings.
                var c = cuts.Count(cut => box.Left > cut);
                if (row[c].Length > 0) return;
                row[c] = box.Text;
            }
            rows.Add(row);
        }
        // Extract fills in the empty name later. The first line's cell left edges become the
        // boundaries that Extract compares across pages.
        output.Add(new ExtractedTable("", rows, page, page, lines[0].Cells.Select(cell => cell.Left).ToArray()));
    }
}
