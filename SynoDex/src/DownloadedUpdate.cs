namespace SynoDex;

/// <summary>
/// An installer whose length and SHA-256 match its release; its signature is checked by the handoff.
/// </summary>
internal sealed record DownloadedUpdate(InstallerRelease Release, string FilePath);
