/*
 * Tests that PdfProtectionService can protect a PDF and then open it again. Each test builds a
 * fresh two-page PDF in its own temp folder and saves it with protection options. It then reloads
 * the file with no password, a wrong one or the right one, and checks which ProtectionError each
 * refusal carries. Dispose deletes the folder and everything in it.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace SynoDex.Tests;

public sealed class ProtectTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("synodex-protect-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private string Protect(ProtectionOptions options)
    {
        string source = Path.Combine(folder, "source.pdf"), output = Path.Combine(folder, "protected.pdf");
        // The inner using closes the PdfSharp document before Load reads the source, so the file
        // is complete on disk.
        using (var document = new PdfDocument())
        {
            document.AddPage();
            document.AddPage();
            document.Save(source);
        }
        using var loaded = PdfProtectionService.Load(source);
        PdfProtectionService.Save(loaded, output, options);
        return output;
    }

    /// <summary>
    /// Returns the error code of the ProtectionException that Load throws; Assert.Throws fails the
    /// test if Load succeeds or throws any other exception type.
    /// </summary>
    private static ProtectionError Refused(string path, string? password) =>
        Assert.Throws<ProtectionException>(() => PdfProtectionService.Load(path, password)).Error;

    [Fact]
    public void ProtectsWithAPasswordThatOpensItAndRemovesTheProtection()
    {
        string path = Protect(new() { Password = "secret", Confirmation = "secret" });
        // A missing password and a wrong one give different codes, PasswordRequired and
        // IncorrectPassword, so callers can tell the two apart.
        Assert.Equal(ProtectionError.PasswordRequired, Refused(path, null));
        Assert.Equal(ProtectionError.IncorrectPassword, Refused(path, "wrong"));
        string output = Path.Combine(folder, "unprotected.pdf");
        using (var unlocked = PdfProtectionService.Load(path, "secret"))
        {
            Assert.True(unlocked.WasProtected);
            Assert.Equal(2, unlocked.PageCount);
            PdfProtectionService.Save(unlocked, output, new() { RemovePassword = true });
        }
        // The output is read with PdfSharp's own reader, not the service, to check that the saved
        // file carries no encryption.
        using var plain = PdfReader.Open(output, PdfDocumentOpenMode.Import);
        Assert.False(plain.SecuritySettings.IsEncrypted);
        Assert.Equal(2, plain.PageCount);
    }

    [Fact]
    public void RestrictedPdfOpensForChangesOnlyWithTheManagementPassword()
    {
        string path = Protect(new() { Password = "reader", Confirmation = "reader", AllowPrinting = false, ManagementPassword = "owner", ManagementConfirmation = "owner" });
        // With printing restricted, the reader password alone is refused with OwnerRequired; only
        // the management password loads the document.
        Assert.Equal(ProtectionError.OwnerRequired, Refused(path, "reader"));
        using var unlocked = PdfProtectionService.Load(path, "owner");
        Assert.Equal(2, unlocked.PageCount);
    }
}
