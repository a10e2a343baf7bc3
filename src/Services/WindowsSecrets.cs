using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Torvono.Services;

/// <summary>
/// P/Invoke over the Windows Credential Manager (<c>advapi32.dll</c>).
/// <para>
/// Kept deliberately small and flat, with no dependencies: generic credentials stored per target name.
/// </para>
/// </summary>
public static class WindowsSecrets
{
    private const uint CRED_TYPE_GENERIC = 1;
    private const uint CRED_PERSIST_LOCAL_MACHINE = 2;

    private const int ERROR_NOT_FOUND = 1168;

    /// <summary>
    /// A hard ceiling, set by the OS rather than by us: <c>CRED_MAX_CREDENTIAL_BLOB_SIZE</c> is 5×256 bytes.
    /// </summary>
    public const int MaxSecretChars = 1280;

    // --- The credential record ( <https://docs.microsoft.com/windows/win32/api/wincred/ns-wincred-credentialw> )

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public nint CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public nint Attributes;
        public string TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref CREDENTIAL credential, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, uint flags, out nint credential);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredFree")]
    private static extern void CredFree(nint buffer);

    // --- Operations

    public static bool Write(string target, string comment, string secret)
    {
        // The limit is counted in UTF-16 characters, so checking Length here matches what the
        // encoding below produces.
        if (secret.Length > MaxSecretChars)
            throw new ArgumentException(
                $"Windows Credential Manager cannot hold more than {MaxSecretChars} characters.");

        // UTF-16, since that is what a credential blob is documented to be. Pinned and zeroed in finally.
        var bytes = Encoding.Unicode.GetBytes(secret);
        // Pinning keeps the array from moving while the native call reads it through the raw
        // address stored in the struct.
        var pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try
        {
            // Only the generic credential type is ever used, so Read, Exists and Delete must pass
            // the same type to find this entry.
            var cred = new CREDENTIAL
            {
                Type = CRED_TYPE_GENERIC,
                TargetName = target,
                Comment = comment,
                CredentialBlobSize = (uint)bytes.Length,
                CredentialBlob = pin.AddrOfPinnedObject(),
                Persist = CRED_PERSIST_LOCAL_MACHINE,
                UserName = "torvono",
            };
            // The result is returned unchanged. The caller sees false on failure, and the Win32
            // error stays available through SetLastError.
            return CredWrite(ref cred, 0);
        }
        finally
        {
            // The handle is freed before the array is cleared. Either order works because
            // CredWrite has already returned and holds no reference to the buffer.
            pin.Free();
            Array.Clear(bytes);
        }
    }

    /// <returns>The secret, or <c>null</c> if there is no entry. Throws only on a genuine failure.</returns>
    public static string? Read(string target)
    {
        // A failed read leaves the handle unset, so nothing is freed on this path.
        if (!CredRead(target, CRED_TYPE_GENERIC, 0, out var handle))
        {
            // ERROR_NOT_FOUND is an ordinary answer, not an error.
            var error = Marshal.GetLastWin32Error();
            if (error == ERROR_NOT_FOUND)
                return null;
            // Any error other than not-found is raised with its Win32 code, so a missing entry is
            // never confused with a broken vault.
            throw new Win32Exception(error, "Could not read from Windows Credential Manager");
        }

        try
        {
            // The struct copy holds managed strings, but CredentialBlob still points into the
            // native block, so the blob must be read before CredFree.
            var cred = Marshal.PtrToStructure<CREDENTIAL>(handle);
            // An entry with an empty blob reads back as an empty string rather than null, which
            // keeps it distinct from no entry at all.
            if (cred.CredentialBlobSize == 0)
                return "";

            // The blob is a byte count, and the string inside it is UTF-16.
            return Marshal.PtrToStringUni(cred.CredentialBlob, (int)(cred.CredentialBlobSize / 2));
        }
        finally
        {
            // The structure keeps the string pointers this frees, so both must stay within the call.
            CredFree(handle);
        }
    }

    /// <summary>Existence without materialising the secret.</summary>
    public static bool Exists(string target)
    {
        // Any failure counts as absent here, including errors other than not-found.
        if (!CredRead(target, CRED_TYPE_GENERIC, 0, out var handle))
            return false;
        // The returned block must still be released even though its contents are never read.
        CredFree(handle);
        return true;
    }

    public static void Delete(string target) => CredDelete(target, CRED_TYPE_GENERIC, 0);
}
