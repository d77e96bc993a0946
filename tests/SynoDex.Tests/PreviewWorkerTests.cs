/*
 * Runs the page-preview worker as a separate dotnet process on a two-page PDF. The worker writes
 * preview.png at the requested size and page.json with the page size and page count into the
 * shared folder. The request goes in as page.txt and pixels.txt in that folder, with the folder
 * and this process's id on the command line. The exit code tells whether the worker succeeded.
 */
using System.Diagnostics;
using System.Text.Json;
using PdfSharp.Pdf;
using Xunit;

namespace SynoDex.Tests;

public sealed class PreviewWorkerTests : IDisposable
{
    /// <summary>
    /// Each test gets a fresh folder, which Dispose removes.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("synodex-worker-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private int Run(int page, int pixels)
    {
        using (var document = new PdfDocument())
        {
            document.AddPage().Width = PdfSharp.Drawing.XUnit.FromPoint(612);
            var second = document.AddPage();
            // The second page is 300 by 200 points, wider than tall, so a preview of a given width
            // is two thirds as high.
            second.Width = PdfSharp.Drawing.XUnit.FromPoint(300);
            second.Height = PdfSharp.Drawing.XUnit.FromPoint(200);
            document.Save(Path.Combine(folder, "source.pdf"));
        }
        File.WriteAllText(Path.Combine(folder, "page.txt"), page.ToString());
        File.WriteAllText(Path.Combine(folder, "pixels.txt"), pixels.ToString());
        var info = new ProcessStartInfo("dotnet") { UseShellExecute = false };
        // ArgumentList passes each argument unsplit, so a folder path with spaces stays one
        // argument.
        foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "SynoDex.PdfRenderer.dll"), "--pdf-preview-worker", folder, Environment.ProcessId.ToString() })
            info.ArgumentList.Add(argument);
        using var process = Process.Start(info)!;
        process.WaitForExit();
        return process.ExitCode;
    }

    [Fact]
    public void RendersTheRequestedPageAndReportsItUnderTheNamesThePreviewReads()
    {
        // Page index 1 is the second page. At 800 pixels wide it becomes 800 × 200 / 300 = 533.3,
        // so the image is 533 pixels high.
        Assert.Equal(0, Run(1, 800));
        var png = File.ReadAllBytes(Path.Combine(folder, "preview.png"));
        // A PNG stores its width and height as big-endian numbers at bytes 16 and 20, inside the
        // IHDR chunk after the 8-byte signature, the chunk length and the chunk type.
        Assert.Equal((800, 533), ((int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(16)),
            (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(20))));
        using var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "page.json")));
        // Windows.Data.Pdf gives the size in device-independent pixels: 300 x 200 points.
        Assert.Equal(400, json.RootElement.GetProperty("Width").GetDouble(), 6);
        // The height is 200 points × 96 / 72 = 266.67, just as 300 points gives 400.
        Assert.Equal(266.67, json.RootElement.GetProperty("Height").GetDouble(), 2);
        Assert.Equal(2, json.RootElement.GetProperty("PageCount").GetInt32());
    }

    [Theory]
    [InlineData(0, 207)]
    [InlineData(2, 800)]
    public void RefusesPixelsOutOfBoundsAndAPagePastTheEnd(int page, int pixels)
    {
        // Page 2 is past the two pages, and 207 pixels is expected to be refused. Either way the
        // worker exits with 1 and writes no image.
        Assert.Equal(1, Run(page, pixels));
        Assert.False(File.Exists(Path.Combine(folder, "preview.png")));
    }
}
