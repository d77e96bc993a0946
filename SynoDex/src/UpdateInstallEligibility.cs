using System.Runtime.InteropServices;

namespace SynoDex;

internal static class UpdateInstallEligibility
{
    /// <summary>
    /// The installer is built for Windows x64 only, and it replaces an installed copy: the folder the
    /// app runs from must hold AlveFen.exe.
    /// </summary>
    internal static bool IsEligible(string baseDirectory, out string reason)
    {
        if (!OperatingSystem.IsWindows() || RuntimeInformation.OSArchitecture != Architecture.X64)
            reason = "AlveFen updates can be installed only on 64-bit Windows (x64).";
        else if (!File.Exists(Path.Combine(baseDirectory, "AlveFen.exe")))
            reason = "Only an installed copy of AlveFen can be updated.";
        else
            reason = "";
        return reason.Length == 0;
    }
}
