using System.Runtime.InteropServices;

namespace SynoDex;

/// <summary>
/// Windows' Authenticode trust check (WinVerifyTrust, generic verify action): it returns only when
/// the file carries a valid signature that chains to a root Windows trusts. There is no check off
/// Windows, so there it throws.
/// </summary>
internal sealed class AuthenticodeSignatureVerifier : IUpdateSignatureVerifier
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    public void Verify(string path)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("The installer's signature can be checked only on Windows.");
        var file = new TrustFileInfo { Size = Marshal.SizeOf<TrustFileInfo>(), FilePath = path };
        IntPtr filePointer = Marshal.AllocHGlobal(file.Size);
        try
        {
            Marshal.StructureToPtr(file, filePointer, false);
            // UI none (2), file choice (1); every other member stays zero.
            var data = new TrustData { Size = Marshal.SizeOf<TrustData>(), UiChoice = 2, UnionChoice = 1, File = filePointer };
            var action = GenericVerifyV2;
            int result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            if (result != 0) throw new InvalidDataException($"The installer's signature is not trusted (0x{result:X8}).");
        }
        finally
        {
            Marshal.DestroyStructure<TrustFileInfo>(filePointer);
            Marshal.FreeHGlobal(filePointer);
        }
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

    /// <summary>WINTRUST_FILE_INFO.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustFileInfo
    {
        public int Size;
        public string FilePath;
        public IntPtr FileHandle, KnownSubject;
    }

    /// <summary>WINTRUST_DATA.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public int Size;
        public IntPtr PolicyCallbackData, SipClientData;
        public int UiChoice, RevocationChecks, UnionChoice;
        public IntPtr File;
        public int StateAction;
        public IntPtr StateData, UrlReference;
        public int ProvFlags, UiContext;
        public IntPtr SignatureSettings;
    }
}
