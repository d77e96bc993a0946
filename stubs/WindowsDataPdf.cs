// Stand-in for Windows.Data.Pdf, Windows.Storage and Windows.Storage.Streams, which exist only on
// Windows. It is compiled into the page-preview worker only off Windows and holds just the members
// that SynoDex.PdfRenderer/src/Program.cs calls. The page count and each page's displayed size
// come from the real PDF through PDFsharp, the size in device-independent pixels (1/96 inch) as the
// real PdfPage.Size gives it; the page itself is not rendered: the image is a plain white PNG of the
// requested pixel size.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using PdfSharp.Pdf.IO;

namespace Windows.Storage
{
    internal sealed class StorageFile
    {
        internal string Path { get; private init; } = "";

        internal static Task<StorageFile> GetFileFromPathAsync(string path) =>
            File.Exists(path) ? Task.FromResult(new StorageFile { Path = path }) : throw new FileNotFoundException(path);
    }
}

namespace Windows.Storage.Streams
{
    internal sealed class InMemoryRandomAccessStream : IDisposable
    {
        internal MemoryStream Data { get; } = new();

        internal void Seek(ulong position) => Data.Position = (long)position;

        internal Stream AsStreamForRead() => Data;

        public void Dispose() => Data.Dispose();
    }
}

namespace Windows.Data.Pdf
{
    using Windows.Storage;
    using Windows.Storage.Streams;

    internal readonly record struct PageSize(double Width, double Height);

    internal sealed class PdfPageRenderOptions
    {
        internal uint DestinationWidth { get; set; }
        internal uint DestinationHeight { get; set; }
    }

    internal sealed class PdfDocument
    {
        private readonly PageSize[] sizes;

        private PdfDocument(PageSize[] sizes) => this.sizes = sizes;

        internal uint PageCount => (uint)sizes.Length;

        internal static Task<PdfDocument> LoadFromFileAsync(StorageFile file)
        {
            using var document = PdfReader.Open(file.Path, PdfDocumentOpenMode.Import);
            return Task.FromResult(new PdfDocument(document.Pages.Cast<PdfSharp.Pdf.PdfPage>().Select(page =>
            {
                // Reading CropBox on a page without one would add an empty box, so HasCropBox comes first.
                var box = page.HasCropBox ? page.CropBox : page.MediaBox;
                double width = box.Width * 96 / 72, height = box.Height * 96 / 72;
                return ((page.Rotate % 360) + 360) % 360 is 90 or 270
                    ? new PageSize(height, width)
                    : new PageSize(width, height);
            }).ToArray()));
        }

        internal PdfPage GetPage(uint index) => new(sizes[index]);
    }

    internal sealed class PdfPage(PageSize size) : IDisposable
    {
        internal PageSize Size { get; } = size;

        /// <summary>Writes a white, 8-bit greyscale PNG of the requested size.</summary>
        internal Task RenderToStreamAsync(InMemoryRandomAccessStream stream, PdfPageRenderOptions options)
        {
            var header = new byte[13];
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(header, options.DestinationWidth);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(4), options.DestinationHeight);
            header[8] = 8; // bit depth; colour type 0 (greyscale), no interlace
            using var pixels = new MemoryStream();
            using (var zlib = new ZLibStream(pixels, CompressionLevel.Fastest, true))
            {
                var row = new byte[options.DestinationWidth + 1];
                Array.Fill(row, (byte)255, 1, row.Length - 1);
                for (var y = 0; y < options.DestinationHeight; y++) zlib.Write(row);
            }
            stream.Data.Write([137, 80, 78, 71, 13, 10, 26, 10]);
            WriteChunk(stream.Data, "IHDR", header);
            WriteChunk(stream.Data, "IDAT", pixels.ToArray());
            WriteChunk(stream.Data, "IEND", []);
            return Task.CompletedTask;
        }

        private static void WriteChunk(Stream output, string type, byte[] data)
        {
            var length = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(length, (uint)data.Length);
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            var crc = 0xFFFFFFFFu;
            foreach (var b in body)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            var check = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(check, ~crc);
            output.Write(length);
            output.Write(body);
            output.Write(check);
        }

        public void Dispose() { }
    }
}
