namespace SynoDex;

/// <summary>
/// Why opening or saving a password-protected document failed.
/// </summary>
internal enum ProtectionError
{
    PasswordRequired,
    IncorrectPassword,
    OwnerRequired,
    Unsupported,
    /// <summary>
    /// Reported for a digitally signed document, kept apart from the password failures.
    /// </summary>
    Signed,
    SourceChanged,
    SaveFailed
}
