/*
 * Keeps the API key as a generic Windows credential under one fixed target, calling the advapi32
 * credential functions through P/Invoke. Citeste returns a development key from the environment
 * when a server override is set, and otherwise decodes the stored blob as UTF-8. Scrie copies the
 * UTF-8 bytes into an unmanaged buffer for CredWrite. DinText pulls the bare key out of pasted
 * text or a URL.
 */
using System;
using System.Runtime.InteropServices;

namespace BriveTro.Revit;

/// <summary>
/// Cheia API, in Windows Credential Manager (Generic), la tinta <see cref="Tinta"/>.
/// Cu DALTELOR_SERVER setat, DALTELOR_CHEIE_PROBA (daca exista) are prioritate.
/// </summary>
internal static class Cheie {
    private const string Tinta = "DALTELOR/brivetro.ro";

    /// <summary>
    /// The field order and the Unicode layout follow the native CREDENTIAL struct, so
    /// PtrToStructure and CredWrite can marshal it; reordering or retyping fields breaks the
    /// interop.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL {
        public int Flags;
        public int Type;
        public string TargetName;
        public string Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public IntPtr Attributes;
        public string TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CredReadW")]
    private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CredWriteW")]
    private static extern bool CredWrite(ref CREDENTIAL credential, int flags);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CredDeleteW")]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredFree")]
    private static extern void CredFree(IntPtr buffer);

    private const int CRED_TYPE_GENERIC = 1;
    /// <summary>
    /// With this persist value the stored credential lasts across logon sessions on this machine.
    /// </summary>
    private const int CRED_PERSIST_LOCAL_MACHINE = 2;

    /// <summary>Cheia API: cheia de proba in dev, altfel din Credential Manager; "" daca lipseste.</summary>
    public static string Citeste() {
        // dev: cu DALTELOR_SERVER setat, DALTELOR_CHEIE_PROBA are prioritate
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DALTELOR_SERVER"))) {
            string? proba = Environment.GetEnvironmentVariable("DALTELOR_CHEIE_PROBA");
            if (!string.IsNullOrWhiteSpace(proba)) return proba.Trim();
        }
        // When CredRead fails, for example because no credential exists, the method returns "" and
        // there is no buffer to free.
        if (CredRead(Tinta, CRED_TYPE_GENERIC, 0, out IntPtr b) && b != IntPtr.Zero) {
            try {
                var cred = Marshal.PtrToStructure<CREDENTIAL>(b);
                if (cred.CredentialBlob != IntPtr.Zero && cred.CredentialBlobSize > 0) {
                    byte[] okt = new byte[cred.CredentialBlobSize];
                    Marshal.Copy(cred.CredentialBlob, okt, 0, okt.Length);
                    return System.Text.Encoding.UTF8.GetString(okt).Trim();
                }
                return "";
            } finally {
                // The buffer allocated by CredRead is released here on every path, including the
                // early returns above.
                CredFree(b);
            }
        }
        return "";
    }

    /// <summary>Scrie cheia in Credential Manager.</summary>
    public static bool Scrie(string valoare) {
        byte[] okt = System.Text.Encoding.UTF8.GetBytes(valoare ?? "");
        // The unmanaged blob is freed in the finally block whether or not the write succeeds.
        IntPtr ptr = Marshal.AllocHGlobal(okt.Length);
        try {
            Marshal.Copy(okt, 0, ptr, okt.Length);
            var cred = new CREDENTIAL {
                Type = CRED_TYPE_GENERIC,
                TargetName = Tinta,
                UserName = "daltelor",
                CredentialBlobSize = okt.Length,
                CredentialBlob = ptr,
                Persist = CRED_PERSIST_LOCAL_MACHINE,
            };
            return CredWrite(ref cred, 0);
        } finally {
            Marshal.FreeHGlobal(ptr);
        }
    }

    /// <summary>Sterge cheia din Credential Manager.</summary>
    public static void Sterge() {
        // The result is ignored, so deleting a key that does not exist is silently accepted.
        CredDelete(Tinta, CRED_TYPE_GENERIC, 0);
    }

    /// <summary>Din textul lipit: cheia singura sau URL-ul complet /mcp/cheie — se ia ce urmeaza
    /// dupa `/mcp/`, pana la primul `/`, `?`, `#` sau spatiu.</summary>
    public static string DinText(string text) {
        string c = (text ?? "").Trim();
        int i = c.IndexOf("/mcp/", StringComparison.OrdinalIgnoreCase);
        if (i >= 0) c = c.Substring(i + 5);
        int j = c.IndexOfAny(new[] { '/', '?', '#', ' ' });
        if (j >= 0) c = c.Substring(0, j);
        return c;
    }
}
