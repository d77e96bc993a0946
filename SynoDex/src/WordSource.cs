using System.IO;
using System.IO.Compression;

namespace SynoDex;

/// <summary>
/// Keeps the whole document in memory, so Word converts the bytes checked here and
/// WordPdfConverter can tell when the file on disk changed since loading.
/// </summary>
internal sealed record WordSource(string Path, byte[] Bytes)
{
    internal static WordSource Load(string path)
    {
        if (!System.IO.Path.GetExtension(path).Equals(".docx", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Choose a Word document (.docx).");
        using FileStream handle = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The size is checked before copying, so no more than 100,000,000 bytes are ever buffered.
        if (handle.Length > 100_000_000)
            throw new InvalidOperationException("Choose a Word document smaller than 100 MB.");
        using MemoryStream memory = new();
        handle.CopyTo(memory);
        byte[] bytes = memory.ToArray();
        // A .docx is a zip holding word/document.xml; a password-protected one is not a zip at all.
        try
        {
            using ZipArchive archive = new(new MemoryStream(bytes), ZipArchiveMode.Read);
            if (archive.GetEntry("word/document.xml") is null)
                throw new InvalidDataException();
        }
        catch (InvalidDataException) { throw new InvalidOperationException("This Word document cannot be read. It may be damaged, protected or unsupported."); }
        return new(System.IO.Path.GetFullPath(path), bytes);
    }
}
