/*
 * Opens a PDF for signing only when it is unencrypted, permits modification and has no /Perms
 * entry. It draws a signature image into a fractional rectangle on one page and writes the result
 * to a different file. The write goes to a temporary file in the destination folder. That file is
 * reopened and checked against the in-memory document's page count, metadata, outline count, page
 * boxes and rotation before it replaces or becomes the destination. IO and validation failures
 * come out as one IOException, and the temporary file is deleted unless the swap happened.
 */
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace SynoDex;

/// <summary>Stamps a signature image onto a page and saves a validated copy of the PDF.</summary>
internal static class PdfSignatureWriter
{
    internal const string ProtectedMessage = "This PDF is password protected or does not authorize modification. Sign PDF cannot sign it. Ask the document owner for an unlocked copy that permits signing.";

    internal static PdfDocument OpenForSigning(Stream source)
    {
        // The password callback aborts rather than supplying a password, so a protected file fails
        // to open instead of prompting.
        var document = PdfReader.Open(
            source,
            null,
            PdfDocumentOpenMode.Modify,
            args => args.Abort = true);

        if (document is null)
            throw new InvalidOperationException(ProtectedMessage);

        // A catalog /Perms entry is refused the same way as encryption or a missing modify
        // permission.
        if (document.SecuritySettings.IsEncrypted ||
            !document.SecuritySettings.PermitModifyDocument ||
            document.Internals.Catalog.Elements.ContainsKey("/Perms"))
        {
            // The document is disposed here because the caller never receives it.
            document.Dispose();
            throw new InvalidOperationException(ProtectedMessage);
        }

        return document;
    }

    internal static void Save(
        string source,
        string output,
        byte[] signatureBytes,
        int pageIndex,
        Rect placement,
        Action<PdfDocument, Stream>? serialize = null)
    {
        if (string.Equals(
            Path.GetFullPath(source),
            Path.GetFullPath(output),
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Choose a different filename to keep the original PDF unchanged.");
        }

        // Placement is a fraction of the page; the 1.000001 limit allows small rounding past the
        // edge.
        if ((placement.IsEmpty || placement.X < 0 || placement.Y < 0 ||
             placement.Width <= 0 || placement.Height <= 0 ||
             placement.Right > 1.000001 || placement.Bottom > 1.000001))
        {
            throw new InvalidOperationException("Place the signature inside the page before saving.");
        }

        using var originalFile = new FileStream(
            source,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);
        using var document = OpenForSigning(originalFile);

        if (pageIndex < 0 || pageIndex >= document.PageCount)
            throw new InvalidOperationException("Choose a valid page.");

        var page = document.Pages[pageIndex];
        // Append mode draws on top of the page's existing content.
        using (var ms = new MemoryStream(signatureBytes))
        using (var image = XImage.FromStream(ms))
        using (var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append))
        {
            gfx.MultiplyTransform(PdfPagePlacement.CreateTransform(page, placement));
            // The image is drawn as a unit square, so the transform from CreateTransform alone
            // decides where it lands and how large.
            gfx.DrawImage(image, 0.0, 0.0, 1.0, 1.0);
        }

        string destination = Path.GetFullPath(output);
        // Whether the destination already exists decides between File.Replace and File.Move after
        // validation.
        bool existing = File.Exists(destination);
        string temp = Path.Combine(
            Path.GetDirectoryName(destination)!,
            $".alvefen-sign-{Guid.NewGuid():N}.pdf");
        // Metadata, outline count and page boxes are captured before saving, as the reference for
        // checking the written file.
        var metadata = (document.Info.Title, document.Info.Author, document.Info.Subject, document.Info.Keywords);
        int outlines = document.Outlines.Count;
        var pages = Enumerable.Range(0, document.PageCount).Select(i =>
        {
            var value = document.Pages[i];
            return (value.MediaBox, value.HasCropBox, CropBox: value.HasCropBox ? value.CropBox : null, value.Rotate);
        }).ToArray();
        bool created = false;

        try
        {
            // CreateNew throws if a file with the temporary name already exists, so no other file
            // is overwritten.
            using (var stream = new FileStream(
                temp,
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.None))
            {
                // created is set only once the file exists, so cleanup never deletes a file this
                // call did not create.
                created = true;
                if (serialize is null) document.Save(stream, false);
                else serialize(document, stream);
                // Flush(true) pushes buffered data to disk before the file is reopened for
                // validation.
                stream.Flush(true);
            }

            using (var saved = PdfReader.Open(temp, PdfDocumentOpenMode.Import))
            {
                // This catches truncated or unreadable output before it can
                // replace the selected destination file.
                if (saved.PageCount != pages.Length || saved.Info.Title != metadata.Title || saved.Info.Author != metadata.Author || saved.Info.Subject != metadata.Subject || saved.Info.Keywords != metadata.Keywords || saved.Outlines.Count != outlines)
                    throw new InvalidDataException("The saved PDF failed validation.");
                for (int i = 0; i < saved.PageCount; i++)
                {
                    var p = saved.Pages[i];
                    if (p.MediaBox != pages[i].MediaBox || p.HasCropBox != pages[i].HasCropBox ||
                        (p.HasCropBox && p.CropBox != pages[i].CropBox) ||
                        p.Rotate != pages[i].Rotate)
                        throw new InvalidDataException("The saved PDF page failed validation.");
                    // Reading the contents count makes each page's content load, so unreadable
                    // content throws before the swap.
                    _ = p.Contents.Elements.Count;
                }
            }

            // File.Replace swaps the complete validated file in one operation.
            if (existing)
                File.Replace(temp, destination, null);
            else
                File.Move(temp, destination);
            // The temporary file no longer exists under its own name after the swap, so cleanup is
            // skipped.
            created = false;
        }
        catch (Exception exception) when (
            exception is IOException or
            UnauthorizedAccessException or NotSupportedException or
            InvalidDataException or PdfReaderException)
        {
            // Every listed failure is wrapped with the original as its inner exception.
            throw new IOException(
                "Unable to save the signed PDF safely. Check disk space, destination permissions and whether the " +
                "destination is open in another program. No direct overwrite was attempted.",
                exception);
        }
        finally
        {
            if (created)
            {
                try { File.Delete(temp); }
                catch (Exception cleanupFault)
                    when (cleanupFault is IOException or
                          UnauthorizedAccessException)
                {
                    // Throwing inside finally replaces any exception already leaving the try, so
                    // this message is what the caller sees.
                    throw new IOException(
                        "Saving failed and the temporary PDF could not be removed: " + temp,
                        cleanupFault);
                }
            }
        }
    }
}
