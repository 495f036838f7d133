/*
 * Checks at start-up that the running Windows executable is signed. WinVerifyTrust first confirms
 * that the Authenticode signature is valid, and then the subject of the signer certificate must
 * contain the expected publisher text. Every failure throws InvalidOperationException, so the
 * caller decides how start-up ends.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace EldaTor.Services;

/// <summary>
/// On Windows the running executable must carry a valid Authenticode signature from the publisher
/// (the About text: «Подпись — сертификат издателя»); otherwise start-up stops with an exception
/// that Main reports. Other systems have no Authenticode to check.
/// </summary>
internal static class PublisherGuard
{
    private const string Publisher = "EldaTor";

    public static void Enforce()
    {
        if (!OperatingSystem.IsWindows())
            return;
        var path = Environment.ProcessPath ?? throw new InvalidOperationException("Не удалось определить путь к программе");
        // The subject is read only after the signature verifies, because reading the certificate
        // alone does not prove the file matches it.
        if (!SignatureValid(path))
            throw new InvalidOperationException("Подпись программы отсутствует или повреждена");
        string subject;
        try
        {
            // No loader other than this one reads the signer out of a signed executable.
#pragma warning disable SYSLIB0057
            subject = X509Certificate.CreateFromSignedFile(path).Subject;
#pragma warning restore SYSLIB0057
        }
        catch (Exception e)
        {
            throw new InvalidOperationException("Не удалось прочитать подпись программы", e);
        }
        // A substring test that ignores case: the subject passes when the publisher name appears
        // in any of its fields.
        if (!subject.Contains(Publisher, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Программа подписана не издателем EldaTor: " + subject);
    }

    private static bool SignatureValid(string path)
    {
        // The Size fields tell the Win32 side which struct version it was handed. The file record
        // is copied to unmanaged memory because TrustData holds it only as a pointer.
        var file = new TrustFile { Size = (uint)Marshal.SizeOf<TrustFile>(), Path = path };
        var filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<TrustFile>());
        Marshal.StructureToPtr(file, filePtr, false);
        try
        {
            var data = new TrustData
            {
                Size = (uint)Marshal.SizeOf<TrustData>(),
                UiChoice = 2, // WTD_UI_NONE
                UnionChoice = 1, // WTD_CHOICE_FILE
                File = filePtr,
            };
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            // Zero means the file is trusted; any other result, including an error code, counts as
            // invalid.
            return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
        }
        finally
        {
            // DestroyStructure frees the unmanaged copy of the Path string that StructureToPtr
            // made, before the block itself is freed. Both run even if the call throws.
            Marshal.DestroyStructure<TrustFile>(filePtr);
            Marshal.FreeHGlobal(filePtr);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustFile
    {
        public uint Size;
        public string Path;
        public IntPtr Handle;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public uint Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr File;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProvFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref TrustData data);
}
