/*
 * Loads a PDF for redaction the way PdfPowerPointSource.Load does, with two extra refusals: signed
 * files and any UserUnit entry not exactly 1. Unlike that loader, it keeps no source check for
 * later saving. The two records after it carry a redaction result and a placed area.
 */
using System.Security.Cryptography;
using System.Windows;

namespace SynoDex;

sealed record RedactionSource(string Path, byte[] Bytes, Size[] Sizes)
{
  internal int PageCount => Sizes.Length;
  internal static RedactionSource Load(string path)
  {
    if (!System.IO.Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
      throw new InvalidOperationException("Choose a PDF file.");
    using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
    if (source.Length > 100_000_000) throw new InvalidOperationException("Choose a PDF smaller than 100 MB.");
    using var copy = new MemoryStream();
    source.CopyTo(copy);
    var bytes = copy.ToArray();
    using var input = new MemoryStream(bytes);
    try
    {
      using var document = PdfSharp.Pdf.IO.PdfReader.Open(input, null!, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import, args => args.Abort = true);
      if (document is null || document.Internals.GetAllObjects().OfType<PdfSharp.Pdf.Security.PdfStandardSecurityHandler>().Any())
        throw new InvalidOperationException("This PDF is protected. Remove protection with the correct password first.");
      if (document.PageCount is < 1 or > 500) throw new InvalidOperationException("Choose a PDF with 1–500 pages.");
      // Uses the same signature test as PdfProtectionService.Load: a /Perms catalog entry, or a
      // Sig field with a value dictionary.
      if (document.Internals.Catalog.Elements.ContainsKey("/Perms") || document.Internals.GetAllObjects().OfType<PdfSharp.Pdf.PdfDictionary>()
          .Any(d => AcroFormReader.Text(d.Elements["/FT"]) == "Sig" && AcroFormReader.Dict(d.Elements["/V"]) is not null))
        throw new InvalidOperationException("Digitally signed PDFs cannot be redacted by this tool.");
      // Scans every dictionary, not only pages, and compares exactly, so a UserUnit of 1.0000001
      // is refused here even though PdfPowerPointSource accepts it.
      if (document.Internals.GetAllObjects().OfType<PdfSharp.Pdf.PdfDictionary>()
          .Any(d => d.Elements.ContainsKey("/UserUnit") && d.Elements.GetReal("/UserUnit") != 1))
        throw new InvalidOperationException("PDFs with custom UserUnit scaling are not supported.");
      // Page sizes are used as returned, without the finite and positive check that
      // PdfPowerPointSource applies.
      return new(System.IO.Path.GetFullPath(path), bytes, document.Pages.Cast<PdfSharp.Pdf.PdfPage>().Select(PdfPagePlacement.GetDisplaySize).ToArray());
    }
    catch (PdfSharp.Pdf.IO.PdfReaderException) { throw new InvalidOperationException("This PDF is damaged, protected or unsupported."); }
  }
}

sealed record RedactionResult(byte[] Bytes, int FlattenedPages);
/// <summary>
/// One rectangle on one page, with an Id that tells areas apart.
/// </summary>
internal sealed record RedactionArea(Guid Id,int Page,Rect Placement);
