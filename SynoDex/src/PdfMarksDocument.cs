using System.Windows;

namespace SynoDex;

/// <summary>
/// The PDF that Page Marks works on: its full path, bytes and display sizes as PdfPowerPointSource
/// loads and checks them, plus the date that fills {date}. The date is taken once at load, so the
/// preview and the saved file agree.
/// </summary>
internal sealed record PdfMarksDocument(string Path, byte[] Bytes, Size[] Sizes, DateTime Date)
{
    internal static PdfMarksDocument Load(string path)
    {
        var source = PdfPowerPointSource.Load(path);
        return new(source.Path, source.Bytes, source.Sizes, DateTime.Now);
    }
}
