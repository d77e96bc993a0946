/*
 * Converts a file in a working directory between Word and PDF by driving a hidden Word instance
 * over COM, then writes the outcome to result.json and returns 0 on success or 1 otherwise. Run
 * proves the Word process is new by comparing its window's process id against a snapshot of
 * running WINWORD processes, and records it in owned-word.json. It then silences prompts, opens
 * source.docx or source.pdf read-only and saves output.pdf or output.docx. The finally block quits
 * Word only when this run owns it, restores changed options and releases every COM reference.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace SynoDex;

internal static class WordPdfWorker
{
    /// <summary>
    /// Works on fixed file names inside directory; pdfToWord selects PDF to DOCX, otherwise DOCX to
    /// PDF. An InvalidOperationException message becomes the result text.
    /// </summary>
    internal static int Run(string directory, bool pdfToWord = false)
    {
        dynamic? application = null;
        dynamic? documents = null;
        dynamic? exportDocument = null;
        dynamic? options = null;
        dynamic? probeDocument = null;
        dynamic? window = null;
        var owningApplication = false;
        var optionsChanged = false;
        var previousLinks = false;
        var previousPrint = false;
        var previousSave = false;
        // Stays the result when a failure is not an InvalidOperationException, since the bare
        // catch leaves it untouched.
        string result = "Word could not convert this document. It may be damaged, protected or unsupported. Open it in Word first.";
        // Ids of Word processes running before this run; each Process is disposed once its id is
        // read.
        var existingWordIdentities = Process.GetProcessesByName("WINWORD")
            .Select(process => { using (process) { return process.Id; } })
            .ToHashSet();
        try
        {
            var wordType = Type.GetTypeFromProgID("Word.Application");
            if (wordType is null) throw new InvalidOperationException(pdfToWord
                ? PdfWordSource.Requirement
                : WordPdfConverter.Requirement);
            if (pdfToWord) PdfWordImportSettings.SuppressWarning(directory);
            application = Activator.CreateInstance(wordType);
            owningApplication = true;
            var wordApplication = application!;
            documents = wordApplication.Documents;
            wordApplication.AutomationSecurity = 3;
            // A hidden throwaway document provides a window whose handle leads to the process
            // actually hosting this Word instance.
            probeDocument = documents!.Add(Visible: false);
            window = probeDocument!.ActiveWindow;
            var windowHandle = new IntPtr((int)window!.Hwnd);
            GetWindowThreadProcessId(windowHandle, out var ownedProcessId);
            // A process id already in the snapshot means COM attached to a running Word, so this
            // run must not close or quit it.
            if (existingWordIdentities.Contains((int)ownedProcessId)) owningApplication = false;
            if (ownedProcessId == 0 || !owningApplication) throw new InvalidOperationException("Word could not create a separate conversion instance. Close any Word startup dialogs and retry.");
            // The id is stored with the process start time as UTC ticks, so the record names this
            // exact process even if the id is later reused.
            using (var ownedProcess = Process.GetProcessById((int)ownedProcessId))
                File.WriteAllText(Path.Combine(directory, "owned-word.json"), JsonSerializer.Serialize(new OwnedWord((int)ownedProcessId, ownedProcess.StartTime.ToUniversalTime().Ticks)));
            probeDocument.Close(SaveChanges: 0);
            Release(window);
            window = null;
            Release(probeDocument);
            probeDocument = null;
            wordApplication.Visible = false;
            wordApplication.DisplayAlerts = 0;
            wordApplication.AutomationSecurity = 3;
            wordApplication.ScreenUpdating = false;
            options = wordApplication.Options;
            dynamic wordOptions = options!;
            // The original values are saved and optionsChanged is set before any change, so the
            // finally block can put them back.
            previousLinks = wordOptions.UpdateLinksAtOpen;
            previousPrint = wordOptions.UpdateFieldsAtPrint;
            previousSave = wordOptions.SaveNormalPrompt;
            optionsChanged = true;
            wordOptions.UpdateLinksAtOpen = false;
            wordOptions.UpdateFieldsAtPrint = false;
            wordOptions.SaveNormalPrompt = false;
            var source = Path.Combine(directory, pdfToWord ? "source.pdf" : "source.docx");
            // The matching reader loads the source before Word opens it, and a PDF must also pass
            // EnsureConvertible.
            if (pdfToWord) PdfWordSource.Load(source).EnsureConvertible();
            else WordSource.Load(source);
            exportDocument = documents.Open(FileName: source, ConfirmConversions: false,
                ReadOnly: true, AddToRecentFiles: false, PasswordDocument: "", PasswordTemplate: "",
                Revert: false, WritePasswordDocument: "", WritePasswordTemplate: "", Visible: false,
                OpenAndRepair: false, NoEncodingDialog: true);
            if (pdfToWord) {
                exportDocument.SaveAs2(FileName: Path.Combine(directory, "output.docx"), FileFormat: 16, AddToRecentFiles: false);
            }
            else {
                exportDocument.PrintRevisions = false;
                exportDocument.ExportAsFixedFormat(OutputFileName: Path.Combine(directory, "output.pdf"), ExportFormat: 17,
                    OpenAfterExport: false, OptimizeFor: 0, Range: 0, Item: 0, IncludeDocProps: true, KeepIRM: true,
                    CreateBookmarks: 1, DocStructureTags: true, BitmapMissingFonts: true, UseISO19005_1: false);
            }
            result = "ok";
        }
        catch (InvalidOperationException exception) { result = exception.Message; }
        catch { }
        finally
        {
            // Handles a failure between creating and closing the probe; the normal path has
            // already set it to null.
            try { if (probeDocument is not null) probeDocument.Close(SaveChanges: 0); } catch { }
            // Closing the document, restoring options and quitting happen only for a Word process
            // this run started.
            if (owningApplication)
            {
                try { if (exportDocument is not null) exportDocument.Close(SaveChanges: 0); } catch { }
                if (optionsChanged)
                {
                    try { options!.UpdateLinksAtOpen = previousLinks; options.UpdateFieldsAtPrint = previousPrint; options.SaveNormalPrompt = previousSave; } catch { }
                }
                try { application?.Quit(SaveChanges: 0); } catch { }
            }
            Release(window);
            Release(probeDocument);
            Release(exportDocument);
            Release(documents);
            Release(options);
            Release(application);
            // Undoes the earlier SuppressWarning on every path, including failures.
            if (pdfToWord) PdfWordImportSettings.Restore(directory);
        }
        // Written after cleanup, so the result appears only once Word has been quit and released.
        File.WriteAllText(Path.Combine(directory, "result.json"), JsonSerializer.Serialize(result));
        return result == "ok" ? 0 : 1;
    }

    /// <summary>
    /// Fully releases a COM wrapper and ignores null, non-COM values and release errors, so cleanup
    /// can call it on every variable however far Run got.
    /// </summary>
    private static void Release(object? value)
    {
        if (value is not null && Marshal.IsComObject(value))
        {
            try { Marshal.FinalReleaseComObject(value); }
            catch { }
        }
    }

    /// <summary>
    /// Win32 call that returns the window's thread id and fills processId with the id of the
    /// process that created the window.
    /// </summary>
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
}
