/*
 * Checks the Authenticode signature of a file through a handle the caller keeps open.
 * WinVerifyTrust runs with the verification state left open, so the first signer's first
 * certificate can be read from that state and copied into an X509Certificate2. The state is then
 * closed with a second call, and the three unmanaged buffers are freed in the outer finally.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

namespace Guardian.Core.Updates;

[SupportedOSPlatform("windows")]
internal static class WinTrustNative
{
    private static readonly Guid ActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// These constants fill the WinTrustData fields they are named after: no UI, revocation checked
    /// across the whole chain, a file subject, and the Verify and Close state actions.
    /// </summary>
    private const uint WtdUiNone = 2;
    private const uint WtdRevokeWholechain = 1;
    private const uint WtdChoiceFile = 1;
    private const uint WtdStateActionVerify = 1;
    private const uint WtdStateActionClose = 2;

    private const uint WtdRevocationCheckChain = 0x40;

    /// <summary>
    /// This mirrors the native file-info structure. Its cbStruct must hold the marshaled size,
    /// because the native side checks that size against the fields it expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// The field order and types must match the native trust-data layout exactly, because the
    /// struct is copied byte for byte with StructureToPtr.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPCallbackData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, IntPtr pgActionID, IntPtr pWinTrustData);

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr WTHelperProvDataFromStateData(IntPtr hStateData);

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr pProvData, int idxSigner,
        [MarshalAs(UnmanagedType.Bool)] bool fCounterSigner, int idxCounterSigner);

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr pSgnr, int idxCert);

    /// <summary>
    /// Only the first two fields of the native provider-certificate record are read. pCert is the
    /// certificate context pointer.
    /// </summary>
    private struct CryptProviderCert
    {
        public uint cbStruct;
        public IntPtr pCert;
    }

    /// <summary>
    /// Verifies Authenticode through an already opened file handle. On success the leaf signer
    /// certificate is duplicated from the verification state and returned in leaf; its Subject names
    /// the signer in the result. The caller keeps fileHandle open.
    /// </summary>
    public static AuthenticodeVerifyResult VerifyFileHandle(IntPtr fileHandle, string filePath, out X509Certificate2? leaf)
    {
        leaf = null;
        var fileInfoSize = Marshal.SizeOf<WinTrustFileInfo>();
        var fileInfo = new WinTrustFileInfo
        {
            cbStruct = (uint)fileInfoSize,
            pcwszFilePath = filePath,
            hFile = fileHandle,
            pgKnownSubject = IntPtr.Zero
        };

        // WinVerifyTrust takes raw pointers, so the file info, the trust data and the action GUID
        // each get an HGlobal buffer. These buffers stay valid until the outer finally, after the
        // state has been closed.
        var fileInfoPtr = Marshal.AllocHGlobal(fileInfoSize);
        var dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustData>());
        var actionPtr = Marshal.AllocHGlobal(Marshal.SizeOf<Guid>());
        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
            Marshal.StructureToPtr(ActionGenericVerifyV2, actionPtr, false);

            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                pPolicyCallbackData = IntPtr.Zero,
                pSIPCallbackData = IntPtr.Zero,
                dwUIChoice = WtdUiNone,
                fdwRevocationChecks = WtdRevokeWholechain,
                dwUnionChoice = WtdChoiceFile,
                pFile = fileInfoPtr,
                dwStateAction = WtdStateActionVerify,
                hWVTStateData = IntPtr.Zero,
                pwszURLReference = IntPtr.Zero,
                dwProvFlags = WtdRevocationCheckChain,
                dwUIContext = 0,
                pSignatureSettings = IntPtr.Zero
            };
            Marshal.StructureToPtr(data, dataPtr, false);

            // A result of zero means the signature is trusted. Any other value is reported as
            // eight hex digits; for example, -1 becomes winverifytrust_failed:0xFFFFFFFF.
            var result = WinVerifyTrust(IntPtr.Zero, actionPtr, dataPtr);
            if (result != 0)
            {
                // The Verify action may still have allocated state data, so it is released before
                // returning the failure.
                CloseState(actionPtr, dataPtr);
                return AuthenticodeVerifyResult.Fail($"winverifytrust_failed:0x{(uint)result:X8}");
            }

            try
            {
                // The leaf must be copied while the state is still open, because the provider data
                // it comes from belongs to that state.
                leaf = TryDuplicateLeafFromState(dataPtr);
                if (leaf is null)
                {
                    CloseState(actionPtr, dataPtr);
                    return AuthenticodeVerifyResult.Fail("authenticode_leaf_unavailable");
                }

                // If the certificate has no Subject, the fixed text "trusted" is used as the
                // signer name.
                return AuthenticodeVerifyResult.Ok(leaf.Subject ?? "trusted");
            }
            finally
            {
                // Closing here covers both the success return and any exception thrown while
                // copying the leaf.
                CloseState(actionPtr, dataPtr);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(fileInfoPtr);
            Marshal.FreeHGlobal(dataPtr);
            Marshal.FreeHGlobal(actionPtr);
        }
    }

    /// <summary>
    /// This walks from the state handle to the provider data, then to signer 0, then to certificate
    /// 0 of that signer. A zero pointer at any step, or any exception, gives null instead of a
    /// partial result.
    /// </summary>
    private static X509Certificate2? TryDuplicateLeafFromState(IntPtr dataPtr)
    {
        try
        {
            var data = Marshal.PtrToStructure<WinTrustData>(dataPtr);
            if (data.hWVTStateData == IntPtr.Zero)
            {
                return null;
            }

            var prov = WTHelperProvDataFromStateData(data.hWVTStateData);
            if (prov == IntPtr.Zero)
            {
                return null;
            }

            var signer = WTHelperGetProvSignerFromChain(prov, 0, false, 0);
            if (signer == IntPtr.Zero)
            {
                return null;
            }

            var cert = WTHelperGetProvCertFromChain(signer, 0);
            if (cert == IntPtr.Zero)
            {
                return null;
            }

            var provCert = Marshal.PtrToStructure<CryptProviderCert>(cert);
            if (provCert.pCert == IntPtr.Zero)
            {
                return null;
            }

            // This constructor duplicates the native certificate context, so the returned object
            // stays valid after CloseState frees the provider data.
            return new X509Certificate2(provCert.pCert);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The same trust data is written back with its state action set to Close and sent again.
    /// Errors are swallowed so that cleanup never replaces the result the caller already has.
    /// </summary>
    private static void CloseState(IntPtr actionPtr, IntPtr dataPtr)
    {
        try
        {
            var data = Marshal.PtrToStructure<WinTrustData>(dataPtr);
            data.dwStateAction = WtdStateActionClose;
            Marshal.StructureToPtr(data, dataPtr, false);
            WinVerifyTrust(IntPtr.Zero, actionPtr, dataPtr);
        }
        catch
        {
        }
    }
}
