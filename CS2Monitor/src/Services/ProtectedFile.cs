using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CS2Monitor.Services;

/// <summary>
/// Keeps the files that hold secrets (the licence, Steam sessions) encrypted with DPAPI for the
/// current Windows user, so another user or machine cannot read them, and replaces a file in one
/// move, so a reader never sees half of one.
/// </summary>
public static class ProtectedFile
{
    public const string Prefix = "CS2Monitor-DPAPI-v1:";

    public static string Read(string path) => Unprotect(File.ReadAllText(path));

    /// <summary>
    /// Turns protected text back into the plain text; text without the prefix is returned as it
    /// is, as plain JSON.
    /// </summary>
    public static string Unprotect(string text)
    {
        // The next write replaces unprotected text with the protected form.
        if (!text.StartsWith(Prefix, StringComparison.Ordinal)) return text; // legacy plaintext
        byte[]? plain = null;
        try
        {
            var encrypted = Convert.FromBase64String(text[Prefix.Length..]);
            // CurrentUser scope means only the same Windows user can decrypt the file. For anyone
            // else the call throws, and the callers' catch blocks turn that into "no data".
            plain = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        finally { if (plain != null) CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>The prefixed, protected form of a secret that is kept in text, such as a database column.</summary>
    public static string Protect(string plainText) =>
        Prefix + Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), null, DataProtectionScope.CurrentUser));

    public static void Write(string path, string json)
    {
        var plain = Encoding.UTF8.GetBytes(json);
        // The data is written to a uniquely named temp file and then moved over the target. A
        // reader therefore sees either the old file or the new one, never a partial write. After a
        // successful move the temp delete finds nothing.
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var encrypted = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
            File.WriteAllText(tmp, Prefix + Convert.ToBase64String(encrypted));
            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            // The plaintext JSON bytes are wiped whether or not encryption and the write
            // succeeded.
            CryptographicOperations.ZeroMemory(plain);
            try { File.Delete(tmp); } catch { }
        }
    }
}
