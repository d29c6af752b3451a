using Microsoft.Win32;

namespace Elledex;

/// <summary>
/// Access to Elledex' own registry key below a root key (HKCU or HKLM).
/// </summary>
public static class RegistryExtensions
{
    /// <summary>
    /// Path of the Elledex key below the root key.
    /// </summary>
    public const string ElledexSubKeyPath = @"Software\Pelnenix Software\Elledex";

    /// <summary>
    /// Opens Software\Pelnenix Software\Elledex below the root key. Read-only it returns null
    /// when the key does not exist; writable it creates the key when missing.
    /// </summary>
    public static RegistryKey GetSubKeyElledex(this RegistryKey root, bool writable)
    {
        if (root == null) return null;
        return writable
            ? root.CreateSubKey(ElledexSubKeyPath)
            : root.OpenSubKey(ElledexSubKeyPath, false);
    }
}
