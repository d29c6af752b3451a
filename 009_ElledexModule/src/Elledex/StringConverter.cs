using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Elledex;

/// <summary>
/// Converts strings to and from their protected forms: SecureString for holding the connection
/// string in memory, and encrypted Base64 text for storing it (registry value "Connection",
/// command line argument "-Connection:").
/// </summary>
public static class StringConverter
{
    /// <summary>
    /// Copies the text into a SecureString, optionally made read-only. Null gives null.
    /// </summary>
    public static SecureString ToSecureString(this string value, bool makeReadOnly = false)
    {
        if (value == null) return null;
        var secure = new SecureString();
        foreach (char c in value)
        {
            secure.AppendChar(c);
        }
        if (makeReadOnly)
        {
            secure.MakeReadOnly();
        }
        return secure;
    }

    /// <summary>
    /// Reads the plain text back out of a SecureString. Null gives null.
    /// </summary>
    public static string ToUnsecureString(this SecureString value)
    {
        if (value == null) return null;
        IntPtr ptr = IntPtr.Zero;
        try
        {
            ptr = Marshal.SecureStringToGlobalAllocUnicode(value);
            return Marshal.PtrToStringUni(ptr);
        }
        finally
        {
            if (ptr != IntPtr.Zero)
            {
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }
    }

    /// <summary>
    /// Encrypts the text for this machine (DPAPI, machine scope, so every user of the computer can
    /// read a value stored under HKLM) and returns it as Base64. Null or empty gives the value as is.
    /// </summary>
    public static string EncryptToBase64String(this string value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.LocalMachine);
        return Convert.ToBase64String(encrypted);
    }

    /// <summary>
    /// Reverses EncryptToBase64String. Returns null when the text is not Base64 or cannot be
    /// decrypted on this machine; null or empty gives the value as is.
    /// </summary>
    public static string DecryptFromBase64String(this string value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        try
        {
            byte[] decrypted = ProtectedData.Unprotect(Convert.FromBase64String(value.Trim()), null, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(decrypted);
        }
        catch (FormatException)
        {
            return null;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
}
