using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace BelsaLor;

/// <summary>
/// Verify the update installer's Authenticode signature before running it.
///
/// <para>The pin is the PUBLISHER: the installer must be signed by the same certificate subject
/// as the running build. A build that is not signed itself refuses every download, since it has
/// nothing to compare against.</para>
///
/// <para>Verification goes through <c>WinVerifyTrust</c> (wintrust.dll), the operating system's
/// own Authenticode engine; only once Windows accepts the signature are the signer subjects of
/// the two files compared.</para>
/// </summary>
public static class InstallerSignature
{
    // WinTrust constants, declared here as there is no managed surface for them.
    private const uint WTD_UI_NONE = 2;
    /// <summary>
    /// Revocation is not checked; with no network access the chain is still validated offline.
    /// </summary>
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    private const uint WTD_REVOCATION_CHECK_NONE = 16;
    /// <summary>
    /// WINTRUST_ACTION_GENERIC_VERIFY_V2, the standard Authenticode verification policy.
    /// </summary>
    private static readonly Guid ActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Field order and sizes must match the native structure exactly, since cbStruct tells Windows
    /// which layout it was given.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint hwnd, in Guid pgActionID, ref WINTRUST_DATA pWVTData);

    /// <summary>(ok, detail). <c>Detail</c> names what was verified and
    /// who signed it — it becomes the update's Failure reason when (ok) is false.</summary>
    public static (bool Ok, string Detail) Verify(string installerPath)
    {
        int trust;
        try { trust = WinVerifyTrustFile(installerPath); }
        catch (Exception ex) { return (false, "the signature check itself failed: " + ex.Message); }
        // Zero is the only success code; any other value is returned in hex for the failure
        // reason.
        if (trust != 0)
            return (false, $"Windows did not accept the file's signature (WinVerifyTrust 0x{trust:X8}).");

        string mine;
        try
        {
            // Our OWN file's signing certificate. The location is empty when there is
            // no file on disk to read it from, as in a single-file build.
            string? self = typeof(InstallerSignature).Assembly.Location;
            if (string.IsNullOrEmpty(self))
                return (false, "this build cannot locate its own signed file, so it cannot pin a publisher.");
            // CreateFromSignedFile throws on an unsigned file, which the catch below reports as an
            // unsigned build.
            mine = SignerSubject(self);
        }
        catch
        {
            return (false, $"this copy of {Product.Current.Name} is not signed, so it cannot verify who signed the download. " +
                           "Signed production builds do not have this problem.");
        }

        string theirs;
        try { theirs = SignerSubject(installerPath); }
        catch { return (false, "the download's signing certificate could not be read."); }

        // An ordinal compare of the full subject string: any difference in the signer's name
        // rejects the download.
        if (!string.Equals(mine, theirs, StringComparison.Ordinal))
            return (false, $"the download is signed by \"{theirs}\", but this copy of {Product.Current.Name} was signed by \"{mine}\".");

        return (true, "signed by " + theirs);
    }

    private static string SignerSubject(string path)
    {
        // This reads the signer certificate without validating it; the trust check has already
        // been made above.
        using var cert = X509Certificate.CreateFromSignedFile(path);
        return cert.Subject;
    }

    /// <summary>
    /// The raw WinVerifyTrust gate: a WTD_CHOICE_FILE / WTD_STATEACTION_VERIFY call,
    /// INCLUDING the WTD_STATEACTION_CLOSE follow-up — the OS holds per-call provider
    /// state that must be released.
    /// </summary>
    private static int WinVerifyTrustFile(string path)
    {
        var info = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = path,
            hFile = 0,
            pgKnownSubject = 0,
        };
        // Native memory the finally block always frees, even when marshalling or the call throws.
        nint infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(info, infoPtr, false);

            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = infoPtr,
                dwStateAction = WTD_STATEACTION_VERIFY,
                dwProvFlags = WTD_REVOCATION_CHECK_NONE,
            };

            // A file that is not Authenticode-signed is rejected here, as it must be.
            var windowHandle = new nint(-1); // INVALID_HANDLE_VALUE — "no window"
            int result = WinVerifyTrust(windowHandle, in ActionGenericVerifyV2, ref data);

            // The close call is made whatever the verify result was, so the provider state is
            // released on failure too.
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            WinVerifyTrust(windowHandle, in ActionGenericVerifyV2, ref data);
            return result;
        }
        finally
        {
            // DestroyStructure frees the marshalled path string before the block itself is
            // released.
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(infoPtr);
            Marshal.FreeHGlobal(infoPtr);
        }
    }
}
