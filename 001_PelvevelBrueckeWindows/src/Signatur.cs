/*
 * Decides whether a downloaded installer may run by comparing its Authenticode result and signer
 * subject with those of the running executable. Gueltig queries WinVerifyTrust through
 * hand-declared structs, and Herausgeber reads the signing certificate's subject. A signed app
 * demands a valid installer from the same subject.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Pelvevel.Bruecke.Windows;

/// <summary>Authenticode-Prüfung des neuen Installationspakets (WinVerifyTrust).</summary>
internal static class Signatur
{
    /// <summary>
    /// Status for a file with no signature at all, the one non-zero status that is accepted when
    /// the app has no signer.
    /// </summary>
    const uint TRUST_E_NOSIGNATURE = 0x800B0100;
    static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    static extern uint WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action,
        ref WINTRUST_DATA data);

    /// <summary>
    /// Both structs must mirror the native layout field for field, because WinVerifyTrust reads
    /// them as raw memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WINTRUST_FILE_INFO { public uint cbStruct; public string pcwszFilePath; public IntPtr hFile; public IntPtr pgKnownSubject; }

    [StructLayout(LayoutKind.Sequential)]
    struct WINTRUST_DATA
    {
        public uint cbStruct; public IntPtr pPolicyCallbackData; public IntPtr pSIPClientData;
        public uint dwUIChoice; public uint fdwRevocationChecks; public uint dwUnionChoice;
        public IntPtr pFile; public uint dwStateAction; public IntPtr hWVTStateData;
        public IntPtr pwszURLReference; public uint dwProvFlags; public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    /// <summary>Gegen welchen Herausgeber wird geprüft? Ist die laufende App signiert, wird eine gültige
    /// Signatur mit demselben Herausgeber erwartet; sonst Mindeststandard (unsigniert oder gültig signiert),
    /// damit die Entwicklung ohne Zertifikat weiterläuft.</summary>
    public static bool Zulaessig(string msi, string? eigeneExe, out string grund)
    {
        var gueltig = Gueltig(msi, out var status);
        // Only a readable signer on the app is required here, not a valid one, unlike AppSigniert.
        if (Herausgeber(eigeneExe) is { } expected)
        {
            if (!gueltig) { grund = $"App ist signiert, Installer nicht gültig signiert (0x{status:X8})"; return false; }
            // Subjects must match as exact ordinal strings, so any difference in the distinguished
            // name rejects the installer.
            if (!string.Equals(Herausgeber(msi), expected, StringComparison.Ordinal)) { grund = "anderer Herausgeber"; return false; }
            grund = "Authenticode ok";
            return true;
        }
        if (status == TRUST_E_NOSIGNATURE) { grund = "unsigniert (wie die laufende App)"; return true; }
        if (!gueltig) { grund = $"Signatur ungültig (0x{status:X8})"; return false; }
        grund = "Authenticode ok";
        return true;
    }

    public static bool AppSigniert { get; } = Environment.ProcessPath is { } exe
        && Herausgeber(exe) is not null && Gueltig(exe, out _);

    static string? Herausgeber(string? datei)
    {
        // Any exception, for example from an unsigned file, yields null.
        try { using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(datei!)); return cert.Subject; }
        catch (Exception) { return null; }
    }

    /// <summary>Gültige Authenticode-Signatur einer Datei (Zertifikatkette bis zu einem vertrauten Stamm, ohne Sperrlistenabruf).</summary>
    static bool Gueltig(string datei, out uint status)
    {
        var info = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = datei };
        // The file info goes into unmanaged memory because WINTRUST_DATA holds only a pointer to
        // it, and the finally block frees both the marshalled path string and the block.
        var pInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(info, pInfo, false);
            // No UI, no revocation checks and cache-only URL retrieval, so the verification
            // fetches no chain data over the network.
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = 2,                 // WTD_UI_NONE
                fdwRevocationChecks = 0,        // WTD_REVOKE_NONE
                dwUnionChoice = 1,              // WTD_CHOICE_FILE
                pFile = pInfo,
                dwStateAction = 0,              // WTD_STATEACTION_IGNORE
                dwProvFlags = 0x00001000,       // WTD_CACHE_ONLY_URL_RETRIEVAL
            };
            status = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data);
            // Any non-zero value is passed back through status for the caller's message.
            return status == 0;
        }
        finally { Marshal.DestroyStructure<WINTRUST_FILE_INFO>(pInfo); Marshal.FreeHGlobal(pInfo); }
    }
}
