/*
 * Tests WordSource.Load and PdfWordSource.ValidateOutput against .docx files built in a per-test
 * temp folder. WriteDocx creates a minimal Open XML document holding one paragraph of the given
 * text. A real .docx must load with its full path and exact bytes. Other extensions, files that
 * are not zips, and zips without a Word document must be refused with fixed messages. Output whose
 * only text is whitespace must be refused.
 */
using System.IO.Compression;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Xunit;

namespace SynoDex.Tests;

public sealed class WordTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("synodex-word-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private static string WriteDocx(string path, string text)
    {
        // The using statement closes the package before the path is returned, so the file is
        // complete when the tests read it.
        using (var document = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            document.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text(text)))));
        return path;
    }

    [Fact]
    public void WordSourceLoadsADocxAndRefusesWhatIsNotAWordDocument()
    {
        var docx = WriteDocx(Path.Combine(folder, "letter.docx"), "Hello");
        var source = WordSource.Load(docx);
        Assert.Equal(Path.GetFullPath(docx), source.Path);
        Assert.Equal(File.ReadAllBytes(docx), source.Bytes);

        // The copy has the same valid bytes under a .doc name, so this refusal comes from the
        // extension alone.
        File.Copy(docx, Path.Combine(folder, "letter.doc"));
        Assert.Equal("Choose a Word document (.docx).",
            Assert.Throws<InvalidOperationException>(() => WordSource.Load(Path.Combine(folder, "letter.doc"))).Message);
        File.WriteAllText(Path.Combine(folder, "text.docx"), "not a zip");
        // A zip whose only entry is not a Word document part must still be refused.
        using (var zip = ZipFile.Open(Path.Combine(folder, "other.docx"), ZipArchiveMode.Create))
            zip.CreateEntry("xl/workbook.xml");
        // Both files fail with the same leading sentence; StartsWith allows the message to
        // continue after it.
        foreach (var name in new[] { "text.docx", "other.docx" })
            Assert.StartsWith("This Word document cannot be read.",
                Assert.Throws<InvalidOperationException>(() => WordSource.Load(Path.Combine(folder, name))).Message);
    }

    [Fact]
    public void ValidateOutputAcceptsADocxWithTextAndRefusesOneWithout()
    {
        // This call must return without throwing; the blank document's text is only spaces, which
        // counts as no editable text.
        PdfWordSource.ValidateOutput(WriteDocx(Path.Combine(folder, "text.docx"), "Invoice 42"));
        Assert.StartsWith("Word could not recover editable text from this PDF.", Assert.Throws<InvalidOperationException>(
            () => PdfWordSource.ValidateOutput(WriteDocx(Path.Combine(folder, "blank.docx"), "  "))).Message);
    }
}
