/*
 * Builds a two-page table PDF with PdfPig and runs it through PdfExcelSource, PdfTableExtractor
 * and ExcelWorkbookWriter. The workbook is then read back with the Open XML SDK to check its
 * schema validity, cell texts, numbers and types. A second test checks page-range parsing. Each
 * test works in its own temporary folder, which Dispose deletes with all its contents.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Validation;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace SynoDex.Tests;

public sealed class ExcelTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh folder.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("synodex-excel-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void TableRunningOverTwoPagesBecomesOneSheetOfAValidWorkbook()
    {
        // Page 1 holds the header and three rows; page 2 repeats the header over two more rows.
        string[][][] pages =
        [
            [["Item", "Qty", "Price"], ["Apple", "3", "$1.50"], ["Pear", "12", "$0.75"], ["Plum", "7", "$2.00"]],
            [["Item", "Qty", "Price"], ["Kiwi", "1,200", "$3.25"], ["Lime", "5", "$0.40"]],
        ];
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var rows in pages)
        {
            var page = builder.AddPage(PageSize.A4);
            // Columns sit at x = 72, 222 and 372 points, and rows run 20 points apart down from y
            // = 760. This puts the grid in the same place on both pages, so the extractor can join
            // them into one table.
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    page.AddText(rows[r][c], 12, new PdfPoint(72 + c * 150, 760 - r * 20), font);
        }
        string pdf = Path.Combine(folder, "stock.pdf"), xlsx = Path.Combine(folder, "stock.xlsx");
        File.WriteAllBytes(pdf, builder.Build());

        var source = PdfExcelSource.Load(pdf);
        // An empty range takes every page.
        var extraction = PdfTableExtractor.Extract(source, TableExtraction.ParseRange("", source.PageCount));
        var table = Assert.Single(extraction.Tables);
        // Table pages count from one. Six rows are the header once plus five data rows, so the
        // header repeated on page 2 is not kept as a row.
        Assert.Equal((1, 2, 6), (table.FirstPage, table.LastPage, table.Rows.Count));
        ExcelWorkbookWriter.Save(source, extraction, xlsx);

        using var workbook = SpreadsheetDocument.Open(xlsx, false);
        Assert.Empty(new OpenXmlValidator().Validate(workbook));
        var cells = workbook.WorkbookPart!.WorksheetParts.Single().Worksheet!.Descendants<Cell>().ToDictionary(c => c.CellReference!.Value!);
        Assert.Equal("Item", cells["A1"].InlineString!.Text!.Text);
        Assert.Equal("Lime", cells["A6"].InlineString!.Text!.Text);
        // Kiwi's quantity "1,200" must become the number 1200, without its thousands separator.
        Assert.Equal(("1200", CellValues.Number), (cells["B5"].CellValue!.Text, cells["B5"].DataType!.Value));
        // The currency sign is dropped from "$3.25", leaving the number 3.25, and the cell carries
        // style index 3.
        Assert.Equal(("3.25", 3u), (cells["C5"].CellValue!.Text, cells["C5"].StyleIndex!.Value));
    }

    [Fact]
    public void ParseRangeTakesEveryPageForNoTextAndRefusesABadRange()
    {
        // ParseRange returns zero-based indices, so pages 2 to 4 of a 4-page document come back as
        // 1, 2 and 3.
        Assert.Equal([0, 1, 2, 3], TableExtraction.ParseRange("", 4));
        // NormalizeRange is expected to turn the spaced en dash into text ParseRange accepts.
        Assert.Equal([1, 2, 3], TableExtraction.ParseRange(TableExtraction.NormalizeRange(" 2 – 4 "), 4));
        // Page 5 is past the four pages, so the range is refused.
        Assert.Throws<InvalidOperationException>(() => TableExtraction.ParseRange(TableExtraction.NormalizeRange("3-5"), 4));
    }
}
