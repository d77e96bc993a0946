/*
 * Plans and applies permanent redaction to a PDF held in memory. Plan walks each page's content,
 * resource and annotation object graph and flags a page for flattening when it is selected, when
 * its graph looks unsafe, or when it shares any container object with a selected page. ApplyAsync
 * copies unflagged pages with only a short list of keys and rebuilt page boxes. It replaces
 * flagged pages with a 300 DPI render whose selected rectangles Burn has zeroed. Save writes the
 * result to a different .pdf path through a temporary file, after checking that the source on disk
 * still matches the bytes used.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SynoDex;

/// <summary>Native graph auditing plus rasterized burn and atomic overwrite for permanent redaction.</summary>
internal static class PdfRedactionService
{
    /// <summary>
    /// Collects the dictionaries and arrays reachable from a page's /Contents, /Resources and
    /// /Annots, compared by reference. unsafeGraph reports whether the page has annotations or
    /// reaches a listed type or key.
    /// </summary>
    private static HashSet<PdfItem> Graph(PdfPage page, out bool unsafeGraph)
    {
        // A page with any /Annots entry is unsafe from the start; reference equality keeps two
        // equal-valued but distinct objects apart.
        var unsafeValue = page.Elements.ContainsKey("/Annots"); var seen = new HashSet<PdfItem>(ReferenceEqualityComparer.Instance);
        static void Visit(PdfItem? item, int depth, ref bool isUnsafe, HashSet<PdfItem> seen)
        {
            // Resolving before the Add makes a reference and its target one item, and a failed Add
            // stops cycles and repeat visits.
            item = AcroFormReader.Resolve(item); if (item is null || !seen.Add(item)) return;
            // Past 100 levels or 100000 distinct items the whole call throws rather than returning
            // a partial graph.
            if (depth > 100 || seen.Count > 100000) throw new InvalidOperationException("PDF object nesting is too complex for safe redaction.");
            if (item is PdfDictionary d)
            {
                // A listed /Type only sets the flag; the walk continues so the returned set stays
                // complete for the overlap test.
                if (new[] { "Page", "Pages", "Catalog", "Annot", "Metadata", "Filespec", "EmbeddedFile", "StructElem", "OCG", "OCMD" }.Contains(AcroFormReader.Text(d.Elements["/Type"]))) isUnsafe = true;
                foreach (var key in d.Elements.Keys)
                {
                    // Any of these keys on any reached dictionary marks the page unsafe, again
                    // without stopping the walk.
                    if (new[] { "/Parent", "/P", "/A", "/AA", "/AF", "/Metadata", "/PieceInfo", "/FT" }.Contains(key)) isUnsafe = true;
                    Visit(d.Elements[key], depth + 1, ref isUnsafe, seen);
                }
            }
            else if (item is PdfArray a) foreach (var value in a.Elements) Visit(value, depth + 1, ref isUnsafe, seen);
        } Visit(page.Elements["/Contents"], 0, ref unsafeValue, seen); Visit(page.Resources, 0, ref unsafeValue, seen); Visit(page.Elements["/Annots"], 0, ref unsafeValue, seen);
        // Only containers remain, so Plan's overlap test compares shared dictionaries and arrays,
        // not scalar values.
        seen.RemoveWhere(item => item is not PdfDictionary and not PdfArray);
        unsafeGraph = unsafeValue; return seen;
    }

    /// <summary>Validates the source and every selection. Marked pages and any page that can reference writable graph members are raster-only.</summary>
    internal static bool[] Plan(RedactionSource source, IReadOnlyList<RedactionArea> areas)
    {
        // An empty selection throws before the PDF is even opened.
        if (areas.Count == 0) throw new InvalidOperationException("Draw at least one redaction area.");
        using var stream = new MemoryStream(source.Bytes); using var document = PdfReader.Open(stream, PdfDocumentOpenMode.Import);
        foreach (var area in areas)
        {
            if (area.Page < 0 || area.Page >= document.PageCount) throw new InvalidOperationException("Invalid redaction page.");
            // The transform is discarded; the call runs only for whatever checking CreateTransform
            // does on the placement.
            _ = PdfPagePlacement.CreateTransform(document.Pages[area.Page], area.Placement);
        }
        // marked gathers every container reachable from any selected page; duplicate page
        // selections collapse in the hash set.
        var selected = areas.Select(a => a.Page).ToHashSet(); var marked = new HashSet<PdfItem>(ReferenceEqualityComparer.Instance);
        foreach (var page in selected) marked.UnionWith(Graph(document.Pages[page], out _));
        var plan = new bool[document.PageCount];
        // Example: if page 3 is selected and page 5 uses the same font dictionary through
        // /Resources, page 5's graph overlaps marked and page 5 is flattened too.
        for (int i = 0; i < plan.Length; i++) { var own = Graph(document.Pages[i], out var unsafePage); plan[i] = selected.Contains(i) || unsafePage || own.Overlaps(marked); }
        return plan;
    }

    /// <summary>Destroys a bounded amount of caller-selected bitmap content and returns a frozen burned image.</summary>
    internal static BitmapSource Burn(BitmapSource bitmap, IEnumerable<RedactionArea> areas)
    {
        // This destroys only the bounded bitmap under each selected rectangle.
        var source = new FormatConvertedBitmap(bitmap, PixelFormats.Bgr32, null, 0); int stride = checked(source.PixelWidth * 4); var pixels = new byte[checked(stride * source.PixelHeight)];
        source.CopyPixels(pixels, stride, 0);
        foreach (var area in areas)
        {
            // Placement is a fraction of the page, e.g. Left 0.25 on an 800-pixel width floors to
            // 200. Clamping keeps each edge inside the bitmap.
            var r = area.Placement; int left = Math.Clamp((int)Math.Floor(r.Left * source.PixelWidth), 0, source.PixelWidth), top = Math.Clamp((int)Math.Floor(r.Top * source.PixelHeight), 0, source.PixelHeight);
            // Right and bottom round up and are clamped to at least left and top, so a row never
            // has negative length. Right 0.5 of 800 gives 400, clearing columns 200 to 399.
            int right = Math.Clamp((int)Math.Ceiling(r.Right * source.PixelWidth), left, source.PixelWidth), bottom = Math.Clamp((int)Math.Ceiling(r.Bottom * source.PixelHeight), top, source.PixelHeight);
            // Zeroing all four bytes of each Bgr32 pixel turns the covered area black.
            for (int y = top; y < bottom; y++) Array.Clear(pixels, y * stride + left * 4, (right - left) * 4);
        }
        // Freezing makes the burned image usable from threads other than the one that created it.
        var result = BitmapSource.Create(source.PixelWidth, source.PixelHeight, 96, 96, PixelFormats.Bgr32, null, pixels, stride); result.Freeze(); return result;
    }

    internal static async Task<RedactionResult> ApplyAsync(RedactionSource source, IReadOnlyList<RedactionArea> areas, IProgress<string>? progress = null, CancellationToken cancellation = default)
    {
        // The areas are copied once so Plan and every Burn call see the same selection.
        var selections = areas.ToArray(); var plan = Plan(source, selections);
        using var stream = new MemoryStream(source.Bytes); using var original = PdfReader.Open(stream, PdfDocumentOpenMode.Import); using var output = new PdfDocument();
        for (int i = 0; i < original.PageCount; i++)
        {
            cancellation.ThrowIfCancellationRequested(); progress?.Report($"Applying redactions: page {i + 1} of {original.PageCount}…");
            // Unflagged pages are imported as native pages; the output never receives their other
            // keys.
            if (!plan[i])
            {
                // Keep native text elsewhere but drop unrelated page content/relationships that could otherwise preserve erased data.
                var page = original.Pages[i]; foreach (var key in page.Elements.Keys.ToArray()) if (!new[] { "/Type", "/Parent", "/MediaBox", "/CropBox", "/BleedBox", "/TrimBox", "/ArtBox", "/Rotate", "/Resources", "/Contents" }.Contains(key)) page.Elements.Remove(key);
                // Each present box is rebuilt as a new direct rectangle from its four numbers. A
                // malformed box aborts the whole export instead of producing output.
                foreach (var key in new[] { "/MediaBox", "/CropBox", "/BleedBox", "/TrimBox", "/ArtBox" })
                {
                    if (!page.Elements.ContainsKey(key)) continue;
                    if (AcroFormReader.Resolve(page.Elements[key]) is PdfRectangle box)
                    {
                        page.Elements.SetRectangle(key, new PdfRectangle(new XPoint(box.X1, box.Y1), new XPoint(box.X2, box.Y2))); continue;
                    }

                    // An unresolvable or short box array throws; entries after the fourth are
                    // ignored.
                    var array = AcroFormReader.Array(page.Elements[key]);
                    if (array is null || array.Elements.Count < 4) throw new InvalidOperationException("Invalid PDF page box. No output was created.");
                    var values = array.Elements.Take(4).Select(value => AcroFormReader.Resolve(value) switch
                    {
                        PdfReal real => real.Value,
                        PdfInteger integer => integer.Value,
                        _ => throw new InvalidOperationException("Unsupported PDF page box. No output was created.")
                    }).ToArray();
                    // NaN or infinite coordinates are rejected even though they parsed as numbers.
                    if (values.Any(value => !double.IsFinite(value))) throw new InvalidOperationException("Invalid PDF page box.");
                    page.Elements.SetRectangle(key, new PdfRectangle(new XPoint(values[0], values[1]), new XPoint(values[2], values[3])));
                }
                output.AddPage(page); continue;
            }

            // pixels is the longer side at 300 DPI: a 612 × 792 point page gives ceil(792 × 300 /
            // 72) = 3300.
            var size = source.Sizes[i]; int pixels = (int)Math.Ceiling(Math.Max(size.Width, size.Height) * 300 / 72.0);
            // Limits are 6000 pixels on the long side and 25 million pixels in area. A 612 × 792
            // page needs about 8.4 million, so it passes.
            if (pixels > 6000 || size.Width * size.Height * Math.Pow(300.0 / 72, 2) > 25_000_000) throw new InvalidOperationException("This page is too large to flatten safely at 300 DPI. No output was created.");
            // A null render fails the export rather than leaving an unflattened page; maxPixels
            // never drops below 208.
            var raster = await IsolatedPdfPreview.RenderAsync(source.Bytes, i, cancellation, maxPixels: Math.Max(208, pixels)) ?? throw new InvalidOperationException($"Page {i + 1} cannot be rendered safely. No output was created.");
            // Only this page's areas are burned, and PNG keeps the burned pixels exact.
            var burned = Burn(raster, selections.Where(a => a.Page == i)); var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(burned));
            using var imageStream = new MemoryStream(); encoder.Save(imageStream); imageStream.Position = 0; using var image = XImage.FromStream(imageStream);
            // The replacement page takes the source size in points, so the image fills a page of
            // the original dimensions.
            var replacement = output.AddPage(); replacement.Width = XUnit.FromPoint(size.Width); replacement.Height = XUnit.FromPoint(size.Height);
            using var graphics = XGraphics.FromPdfPage(replacement); graphics.DrawImage(image, 0, 0, size.Width, size.Height);
        }
        // The second count is the number of flattened pages; false keeps the MemoryStream open for
        // ToArray.
        cancellation.ThrowIfCancellationRequested(); using var saved = new MemoryStream(); output.Save(saved, false); return new RedactionResult(saved.ToArray(), plan.Count(value => value));
    }

    internal static void Save(RedactionSource source, RedactionResult result, string path)
    {
        // Rejects any extension other than .pdf, or the source path itself after full-path
        // normalization, case-insensitively.
        if (!Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase) || Path.GetFullPath(path).Equals(source.Path, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Save to a different PDF filename to preserve the original.");
        using var current = new FileStream(source.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The file on disk is hashed and compared with the loaded bytes, so a source edited after
        // opening blocks the save.
        if (!SHA256.HashData(current).SequenceEqual(SHA256.HashData(source.Bytes))) throw new InvalidOperationException("The source changed. Open it again before saving.");
        // The temporary file sits in the destination's folder so the move stays within one
        // directory.
        string temp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, ".synodex-redact-" + Guid.NewGuid().ToString("N") + ".pdf");
        // Move overwrites the destination. If writing or moving fails, finally removes whatever
        // temporary file is left.
        try { File.WriteAllBytes(temp, result.Bytes); File.Move(temp, path, true); } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
