/*
 * Converts a Word document to PDF, or a PDF to .docx, by running the work in a separate helper
 * process and then publishing the result at the requested output path. Calls are serialized by a
 * single-slot gate. Each call writes the source bytes into a fresh temp job folder, starts the
 * helper with a mode flag and that folder, and waits under a deadline. The helper reports through
 * result.json and an output file in the folder. The caller then validates that output, checks that
 * the source on disk still matches the supplied bytes, and moves the file into place. Cleanup
 * kills a leftover helper, may end a Word process the helper recorded as its own, and deletes temp
 * files before releasing the gate.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace SynoDex;
static class WordPdfConverter
{
    internal const string Requirement = "Microsoft Word is required for Word to PDF conversion on this version of AlveFen.";
    /// <summary>
    /// Only checks that the Word COM ProgID is registered; nothing is started.
    /// </summary>
    internal static bool IsAvailable => Type.GetTypeFromProgID("Word.Application") is not null;
    internal static Task ConvertAsync(
        WordSource source,
        string output,
        TimeSpan? timeout = null)
        => ConvertCoreAsync(source.Path, source.Bytes, output, false, timeout);
    internal static async Task ConvertCoreAsync(string sourcePath, byte[] sourceBytes, string output, bool pdfToWord, TimeSpan? timeout = null)
    {
        if (!IsAvailable) throw new InvalidOperationException(pdfToWord ? PdfWordSource.Requirement : Requirement);
        var extension = pdfToWord ? ".docx" : ".pdf";
        // Both checks ignore case, so "Report.PDF" is accepted for Word to PDF, and an output
        // resolving to the source path is refused.
        if (!Path.GetExtension(output).Equals(extension, StringComparison.OrdinalIgnoreCase) ||
            Path.GetFullPath(output).Equals(sourcePath, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Choose a different filename with the " + extension + " extension.");
        var job = Path.Combine(Path.GetTempPath(), "SynoDex-word-" + Guid.NewGuid().ToString("N"));
        // The temp copy sits in the output's own directory, so the final move stays on one volume.
        var temporary = Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(output))!,
            ".synodex-word-" + Guid.NewGuid().ToString("N") + extension);
        Process? worker = null;
        // Word process ids that existed before the helper started; cleanup never ends a process in
        // this set.
        var existing = new HashSet<int>();
        // Taken before the snapshot so that concurrent conversions cannot mix up each other's Word
        // processes.
        await Gate.WaitAsync();
        try
        {
            existing = Process.GetProcessesByName("WINWORD").Select(p => { using (p) return p.Id; }).ToHashSet();
            Directory.CreateDirectory(job);
            await File.WriteAllBytesAsync(Path.Combine(job, pdfToWord ? "source.pdf" : "source.docx"), sourceBytes);
            var executable = Path.Combine(AppContext.BaseDirectory, "AlveFen.exe");
            if (!File.Exists(executable))
                throw new InvalidOperationException("The Word conversion helper is missing. Rebuild or reinstall AlveFen.");
            var start = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            start.ArgumentList.Add(pdfToWord ? "--pdf-to-word-worker" : "--word-to-pdf-worker");
            start.ArgumentList.Add(job);
            worker = Process.Start(start) ?? throw new InvalidOperationException("Unable to start Word conversion.");
            // Defaults to two minutes. On timeout the helper is left running here and is killed in
            // the cleanup below.
            using var deadline = new CancellationTokenSource(timeout ?? TimeSpan.FromMinutes(2));
            try { await worker.WaitForExitAsync(deadline.Token); }
            catch (OperationCanceledException)
            {
                throw new InvalidOperationException("Word conversion timed out. Open the document in Word to check for prompts, then retry.");
            }
            var resultPath = Path.Combine(job, "result.json");
            // result.json holds a JSON string: "ok" means success, and any other text becomes the
            // error message. A missing file or null gives the generic message.
            var result = File.Exists(resultPath)
                ? JsonSerializer.Deserialize<string>(await File.ReadAllTextAsync(resultPath)) ?? ""
                : "";
            if (worker.ExitCode != 0 || result != "ok")
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(result)
                    ? "Word could not convert this document. Check that Word is activated and the document opens normally."
                    : result);
            var converted = Path.Combine(job, "output" + extension);
            if (pdfToWord)
                PdfWordSource.ValidateOutput(converted);
            else
            {
                // Rejects a PDF that parses but has no pages.
                using var generated = PdfSharp.Pdf.IO.PdfReader.Open(converted, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                if (generated.PageCount == 0) throw new InvalidOperationException("Word produced an empty PDF.");
            }
            // If the source file was saved by something else since its bytes were read, the output
            // is not published.
            using (var original = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                if (!System.Security.Cryptography.SHA256.HashData(original).SequenceEqual(System.Security.Cryptography.SHA256.HashData(sourceBytes)))
                    throw new InvalidOperationException("The source document changed. Reopen it before converting.");
            File.Copy(converted, temporary);
            File.Move(temporary, output, true);
        }
        finally
        {
            try
        {
            if (worker is not null)
            {
                if (!worker.HasExited)
                {
                    worker.Kill();
                    await worker.WaitForExitAsync();
                }
                worker.Dispose();
            }
            // The helper may record here the id and UTC start ticks of a Word process it launched.
            var claimPath = Path.Combine(job, "owned-word.json");
            if (File.Exists(claimPath)
                && JsonSerializer.Deserialize<OwnedWord>(File.ReadAllText(claimPath)) is { } claim
                && !existing.Contains(claim.Id))
            {
                // ArgumentException means that process has already exited, so nothing is left to
                // end.
                try
                {
                    using var word = Process.GetProcessById(claim.Id);
                    // Requiring both the name and the start time keeps a reused process id from
                    // matching.
                    if (word.ProcessName.Equals("WINWORD", StringComparison.OrdinalIgnoreCase)
                        && word.StartTime.ToUniversalTime().Ticks == claim.Started)
                    {
                        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                        // Word gets three seconds to exit by itself before it is killed.
                        try { await word.WaitForExitAsync(wait.Token); }
                        catch (OperationCanceledException) { word.Kill(); await word.WaitForExitAsync(); }
                    }
                }
                catch (ArgumentException) { }
            }
        }
        finally
        {
            try
            {
                // Runs only for PDF to Word, while the job folder still exists.
                if (pdfToWord) PdfWordImportSettings.Restore(job);
                if (File.Exists(temporary)) File.Delete(temporary);
                if (Directory.Exists(job)) Directory.Delete(job, true);
            }
            finally { Gate.Release(); }
        }
        }
    }
    static readonly SemaphoreSlim Gate = new(1, 1);
}
