/*
 * Loads a PDF fully into memory and keeps its full path, its bytes and its page count. Loading
 * rejects files that are not .pdf, too large, unreadable, protected, or outside the page limits.
 * VerifySource later compares SHA-256 hashes of the file on disk and the held bytes, so changes
 * made after opening are caught before saving.
 */
using Microsoft.Win32;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;

namespace SynoDex;

internal sealed record PdfExcelSource(string Path, byte[] Bytes, int PageCount)
{
    internal static PdfExcelSource Load(string path)
    {
        if (!System.IO.Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Choose a PDF file.");
        using FileStream handle = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Length is checked before copying, so files over 100,000,000 bytes are rejected without
        // being read.
        if (handle.Length > 100_000_000)
            throw new InvalidOperationException("Choose a PDF smaller than 100 MB.");
        using MemoryStream memory = new();
        handle.CopyTo(memory);
        byte[] bytes = memory.ToArray();
        try
        {
            using MemoryStream stream = new(bytes);
            using PdfDocument document = PdfReader.Open(stream, null, PdfDocumentOpenMode.Import, args => { args.Abort = true; });
            if (document is null || document.Internals.GetAllObjects().OfType<PdfStandardSecurityHandler>().Any())
                throw new InvalidOperationException("This PDF is protected. Use Protect PDF with the correct password to remove protection first.");
            // Accepts 1 through 500 pages.
            if (document.PageCount is < 1 or > 500) throw new InvalidOperationException("Choose a PDF with 1–500 pages.");
            return new(System.IO.Path.GetFullPath(path), bytes, document.PageCount);
        }
        catch (PdfReaderException) { throw new InvalidOperationException("This PDF cannot be read. It may be damaged, protected or unsupported."); }
    }
    internal void VerifySource()
    {
        using FileStream handle = new(Path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Any byte-level change to the file since Load, even with the same length, gives a
        // different hash and stops the save.
        if (!SHA256.HashData(handle).SequenceEqual(SHA256.HashData(Bytes)))
            throw new InvalidOperationException("The source changed. Open it again before saving.");
    }
}
