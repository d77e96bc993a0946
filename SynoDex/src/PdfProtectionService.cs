/*
 * Turns a possibly encrypted PDF into an unencrypted in-memory copy, then writes that copy out
 * again, either with no password or with new passwords and permissions. Load first tries a
 * passwordless open. When that gives null, it uses the supplied password and maps each failure to
 * a ProtectionError code. Save checks the options, rehashes the original file against the stored
 * hash, and writes through a temporary file beside the output. The ProtectionDocument must not be
 * disposed before Save, because disposing zeroes the bytes Save reopens.
 */
using System.Security.Cryptography;

namespace SynoDex;

sealed class ProtectionException(ProtectionError error) : Exception { internal ProtectionError Error { get; } = error; }

sealed class ProtectionDocument : IDisposable
{
    internal required string SourcePath { get; init; }
    internal required byte[] SourceHash { get; init; }
    internal required byte[] UnprotectedBytes { get; init; }
    internal required int PageCount { get; init; }
    internal required bool WasProtected { get; init; }
    /// <summary>
    /// Zeroes the decrypted copy in place; a later Save would then open zeros and end in
    /// SaveFailed.
    /// </summary>
    public void Dispose() => CryptographicOperations.ZeroMemory(UnprotectedBytes);
}

sealed class ProtectionOptions
{
    internal string Password { get; init; } = "";
    internal string Confirmation { get; init; } = "";
    internal string ManagementPassword { get; init; } = "";
    internal string ManagementConfirmation { get; init; } = "";
    internal bool RemovePassword { get; init; }
    internal bool AllowPrinting { get; init; } = true;
    internal bool AllowCopying { get; init; } = true;
    internal bool AllowChanges { get; init; } = true;
    internal bool AllowForms { get; init; } = true;
    internal bool Restricted => !AllowPrinting || !AllowCopying || !AllowChanges || !AllowForms;
    /// <summary>
    /// Returns an empty string when the options are usable, otherwise the first failing message.
    /// With RemovePassword and a protected source, the password fields are not checked at all.
    /// </summary>
    internal string Validate(bool wasProtected)
    {
        if (RemovePassword) return wasProtected ? "" : "Open a protected PDF to remove its password.";
        if (string.IsNullOrWhiteSpace(Password)) return "Enter a password to protect this PDF.";
        if (!ValidPassword(Password)) return "Use up to 127 characters: English letters, numbers, spaces or symbols.";
        if (Password != Confirmation) return "Passwords do not match.";
        // With every permission allowed, no management password is needed, because Save then uses
        // the user password as the owner password.
        if (!Restricted) return "";
        if (string.IsNullOrWhiteSpace(ManagementPassword)) return "Set a management password to change these restrictions later.";
        if (!ValidPassword(ManagementPassword)) return "Use up to 127 English letters, numbers, spaces or symbols for the management password.";
        if (ManagementPassword == Password) return "Use a different management password so the restrictions apply to readers.";
        return ManagementPassword == ManagementConfirmation ? "" : "Management passwords do not match.";
    }
    /// <summary>
    /// Allows only characters from space to tilde, so "pässword" fails. An empty string passes
    /// here, but the whitespace check has already caught it.
    /// </summary>
    static bool ValidPassword(string value) => value.Length <= 127 && value.All(character => character is >= ' ' and <= '~');
}

static class PdfProtectionService
{
    /// <summary>
    /// The callback aborts instead of asking for a password; callers treat a null result as a
    /// missing or wrong password.
    /// </summary>
    static PdfSharp.Pdf.PdfDocument Open(byte[] bytes, string password, PdfSharp.Pdf.IO.PdfDocumentOpenMode mode)
    {
        using var input = new MemoryStream(bytes);
        return PdfSharp.Pdf.IO.PdfReader.Open(input, password, mode, args => args.Abort = true);
    }
    internal static ProtectionDocument Load(string path, string? password = null)
    {
        // Any failure other than a ProtectionException, such as an unreadable file or a parse
        // error, is reported as Unsupported.
        try {
        var bytes = File.ReadAllBytes(path);
        var document = Open(bytes, null!, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
        var wasProtected = document is null;
        if (document is null)
        {
            // Null without a password means PasswordRequired. A password that fails even for
            // Import means IncorrectPassword, and one that works for Import but not for Modify
            // means OwnerRequired.
            if (string.IsNullOrEmpty(password)) throw new ProtectionException(ProtectionError.PasswordRequired);
            using var asUser = Open(bytes, password, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
            if (asUser is null) throw new ProtectionException(ProtectionError.IncorrectPassword);
            document = Open(bytes, password, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
            if (document is null) throw new ProtectionException(ProtectionError.OwnerRequired);
        }
        using (document)
        {
            if (document.PageCount == 0) throw new ProtectionException(ProtectionError.Unsupported);
            // A /Perms entry in the catalog, or any field of type Sig holding a value dictionary,
            // makes the file count as signed, and it is refused.
            if (document.Internals.Catalog.Elements.ContainsKey("/Perms")
                || document.Internals.GetAllObjects().OfType<PdfSharp.Pdf.PdfDictionary>()
                    .Any(item => AcroFormReader.Text(item.Elements["/FT"]) == "Sig"
                        && AcroFormReader.Dict(item.Elements["/V"]) is not null))
                throw new ProtectionException(ProtectionError.Signed);
            document.SecurityHandler.SetEncryptionToNoneAndResetPasswords();
            var pageCount = document.PageCount;
            using var memory = new MemoryStream();
            document.Save(memory, false);
            return new()
            {
                SourcePath = Path.GetFullPath(path),
                SourceHash = SHA256.HashData(bytes),
                UnprotectedBytes = memory.ToArray(),
                PageCount = pageCount,
                WasProtected = wasProtected
            };
        }
        }
        catch (ProtectionException) { throw; }
        catch { throw new ProtectionException(ProtectionError.Unsupported); }
    }
    internal static void Save(ProtectionDocument source, string output, ProtectionOptions options)
    {
        var validation = options.Validate(source.WasProtected);
        if (validation.Length > 0) throw new InvalidOperationException(validation);
        // Full paths are compared ignoring case, so a differently cased name for the source is
        // still refused.
        if (Path.GetFullPath(output).Equals(source.SourcePath, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Choose another filename to keep the original PDF unchanged.");
        try { using var original = new FileStream(source.SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (!SHA256.HashData(original).SequenceEqual(source.SourceHash)) throw new ProtectionException(ProtectionError.SourceChanged); }
        catch { throw new ProtectionException(ProtectionError.SourceChanged); }
        // Stays null until a temporary name exists, which tells the finally block whether there is
        // anything to delete.
        string temporary = null!;
        try
        {
            using var document = Open(source.UnprotectedBytes, null!, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
            // Encryption is cleared again so that, when RemovePassword is set, the file is saved
            // without any.
            document.SecurityHandler.SetEncryptionToNoneAndResetPasswords();
            if (!options.RemovePassword)
            {
                document.SecurityHandler.SetEncryptionToV5(true);
                var settings = document.SecuritySettings;
                settings.UserPassword = options.Password;
                // Without restrictions the owner password equals the user password, so the one
                // password also unlocks the owner rights.
                settings.OwnerPassword = options.Restricted ? options.ManagementPassword : options.Password;
                settings.PermitPrint = settings.PermitFullQualityPrint = options.AllowPrinting;
                settings.PermitExtractContent = options.AllowCopying;
                settings.PermitModifyDocument = settings.PermitAssembleDocument = options.AllowChanges;
                settings.PermitAnnotations = settings.PermitFormsFill = options.AllowForms;
            }
            // The temporary file goes in the output's own directory, so the final move stays
            // within one folder.
            temporary = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(output))!, $".synodex-protect-{Guid.NewGuid():N}.pdf");
            document.Save(temporary);
            // Overwrites any existing output; after the move the temporary path is gone, so the
            // finally block deletes nothing.
            File.Move(temporary, output, true);
        }
        catch { throw new ProtectionException(ProtectionError.SaveFailed); }
        finally { if (temporary is not null && File.Exists(temporary)) { try { File.Delete(temporary); } catch { } } }
    }
}
