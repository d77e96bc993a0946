/*
 * Checks how MarkRange resolves page choices and how PdfMarkSettings validates and expands its
 * text templates.
 */
using Xunit;

namespace SynoDex.Tests;

public sealed class PdfMarksTests
{
    [Fact]
    public void RangesResolveToSortedZeroBasedPagesAndRefuseBadText()
    {
        // With no choice every page is taken. The second argument is the zero-based current page
        // that "Current page" uses.
        Assert.Equal([0, 1, 2], new MarkRange().Resolve(3, 1));
        Assert.Equal([1], new MarkRange("Current page").Resolve(3, 1));
        // Typed pages count from one. The duplicate 2 is dropped and the result sorted, so
        // "1-3,5,2" gives 0, 1, 2, 4.
        Assert.Equal([0, 1, 2, 4], new MarkRange("Page range", "1-3,5,2").Resolve(10, 0));
        Assert.Throws<InvalidOperationException>(() => new MarkRange("Current page").Resolve(3, -1));
        // On a three-page document, empty text, page 0, a page past 3, a reversed or overlong
        // range, a three-part range and a non-number are each refused.
        foreach (var text in new[] { "", "0", "4", "3-2", "1-4", "1-2-3", "a" })
            Assert.Throws<InvalidOperationException>(() => new MarkRange("Page range", text).Resolve(3, 0));
    }

    [Fact]
    public void SettingsRefuseWhatCannotBeDrawnAndExpandTheirTemplates()
    {
        new PdfMarkSettings { Numbers = true }.Validate();
        // A 501-character watermark text fails even with the watermark off. So do no marks at all,
        // an empty number format, a NaN opacity and a margin of 200.
        foreach (var settings in new PdfMarkSettings[]
        {
            new(),
            new() { Watermark = true, WatermarkText = " " },
            new() { Watermark = true, ImageWatermark = true },
            new() { HeaderFooter = true },
            new() { Numbers = true, NumberFormat = "" },
            new() { Numbers = true, Opacity = double.NaN },
            new() { Numbers = true, Margin = 200 },
            new() { Numbers = true, WatermarkText = new string('x', 501) },
        })
            Assert.Throws<InvalidOperationException>(settings.Validate);

        var numbered = new PdfMarkSettings { Numbers = true, StartNumber = 5 };
        var date = new DateTime(2026, 3, 4);
        // Selected pages 2, 4 and 6 are numbered from StartNumber 5, so index 6 prints 7. {total}
        // is the given 9, and {date} is written as year-month-day.
        Assert.Equal("7 of 9 · 2026-03-04 · a.pdf", numbered.Expand("{page} of {total} · {date} · {filename}", 6, 9, [2, 4, 6], "a.pdf", date));
        // Index 1 is not among the selected pages, so it prints its plain one-based number, 2.
        Assert.Equal("2", numbered.Expand("{page}", 1, 9, [2, 4, 6], "a.pdf", date));
    }
}
