using Xunit;

namespace SynoDex.Tests;

public sealed class PdfToWordTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("synodex-pdfword-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void ValidateOutputAcceptsADocxWithTextAndRefusesOneWithout()
    {
        PdfWordSource.ValidateOutput(WordTests.WriteDocx(Path.Combine(folder, "text.docx"), "Invoice 42"));
        Assert.StartsWith("Word could not recover editable text from this PDF.", Assert.Throws<InvalidOperationException>(
            () => PdfWordSource.ValidateOutput(WordTests.WriteDocx(Path.Combine(folder, "blank.docx"), "  "))).Message);
    }
}
