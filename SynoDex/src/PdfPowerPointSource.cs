/*
 * Reads a PDF of at most 100,000,000 bytes fully into memory, opens that copy without a password
 * and records each page's display size. It refuses protected files, page counts outside 1 to 500,
 * UserUnit scaling and unusable page sizes. The kept bytes and full path later let VerifySource
 * confirm by SHA-256 that the file on disk still matches what was loaded.
 */
using System.Security.Cryptography;
using System.Windows;

namespace SynoDex;

sealed record PdfPowerPointSource(string Path, byte[] Bytes, Size[] Sizes)
{
  internal int PageCount => Sizes.Length;
  internal static PdfPowerPointSource Load(string path)
  {
    if (!System.IO.Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Choose a PDF file.");
    using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
    // The limit is decimal, not 100 MiB: a file of 100,000,001 bytes is rejected.
    if (source.Length > 100_000_000) throw new InvalidOperationException("Choose a PDF smaller than 100 MB.");
    using var copy = new MemoryStream();
    source.CopyTo(copy);
    var bytes = copy.ToArray();
    // Only PdfReaderException becomes the generic unreadable message; the validation errors thrown
    // inside this block pass through unchanged.
    try
    {
      using var input = new MemoryStream(bytes);
      using var document = PdfSharp.Pdf.IO.PdfReader.Open(input, null!,
        PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import, args => args.Abort = true);
      if (document is null || document.Internals.GetAllObjects().OfType<PdfSharp.Pdf.Security.PdfStandardSecurityHandler>().Any())
        throw new InvalidOperationException("This PDF is protected. Use Protect PDF with the correct password to remove protection first.");
      if (document.PageCount is < 1 or > 500) throw new InvalidOperationException("Choose a PDF with 1–500 pages.");
      var sizes = document.Pages.Cast<PdfSharp.Pdf.PdfPage>().Select(page =>
      {
        // A UserUnit within 1e-6 of 1, such as 1.0000001, is accepted, while 2 is rejected.
        if (page.Elements.ContainsKey("/UserUnit") && Math.Abs(page.Elements.GetReal("/UserUnit") - 1) > 1e-6)
          throw new InvalidOperationException("PDF pages with custom UserUnit scaling are not supported.");
        var size = PdfPagePlacement.GetDisplaySize(page);
        // Adding width and height catches NaN or infinity in either value with a single test.
        if (!double.IsFinite(size.Width + size.Height) || size.Width <= 0 || size.Height <= 0)
          throw new InvalidOperationException("Invalid PDF page dimensions.");
        return size;
      }).ToArray();
      return new(System.IO.Path.GetFullPath(path), bytes, sizes);
    }
    catch (PdfSharp.Pdf.IO.PdfReaderException) { throw new InvalidOperationException("This PDF cannot be read. It may be damaged, protected or unsupported."); }
  }
  internal void VerifySource()
  {
    using var source = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read);
    // Hashes are compared rather than lengths or timestamps, so an edit that keeps the file size
    // is still caught.
    if (!SHA256.HashData(source).SequenceEqual(SHA256.HashData(Bytes)))
      throw new InvalidOperationException("The source changed. Open it again before saving.");
  }
}
