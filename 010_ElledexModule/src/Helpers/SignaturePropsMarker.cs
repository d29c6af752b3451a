/*
 * Stores a SHA-256 fingerprint of a set of key/value properties in a marker file, so callers can
 * tell whether the properties changed since it was last written. ComputeHash builds the
 * fingerprint, Matches compares it with the stored one, and Write stores it. A marker that is
 * missing or cannot be read counts as a mismatch, while write failures are handed to Save and not
 * rethrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Elledex.Extensions;

namespace Elledex.Module.Helpers
{
    /// <summary>
    /// Tracks a hash of the signature-relevant OutlookMessage payloads. Stored in
    /// LocalApplicationData (not LocalUserAppDataPath, which is
    /// version-stamped and would re-run on every app upgrade).
    /// </summary>
    public sealed class SignaturePropsMarker
    {
        public SignaturePropsMarker(string markerPath)
        {
            this.markerPath = markerPath ?? throw new ArgumentNullException(nameof(markerPath));
        }
        private readonly string markerPath;
        public static string ComputeHash(System.Collections.Generic.IEnumerable<(string Key, string Value)> props)
        {
            ArgumentNullException.ThrowIfNull(props);
            var sb = new StringBuilder();
            // Sorting by key and then by value makes the hash independent of input order; null
            // values count as empty strings.
            foreach (var (key, value) in props.OrderBy(p => p.Key, StringComparer.Ordinal).ThenBy(p => p.Value ?? string.Empty, StringComparer.Ordinal))
            {
                // The NUL separators keep pairs such as ("ab","c") and ("a","bc") from producing
                // the same text.
                sb.Append(key).Append('\0');
                sb.Append(value ?? string.Empty).Append('\0');
            }
            // The result is 64 upper-case hex characters.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
        }
        public bool Matches(string hash)
        {
            if (string.IsNullOrEmpty(hash)) return false;
            try
            {
                // The comparison is ordinal and case-sensitive against the trimmed file content,
                // so surrounding whitespace or a trailing newline in the file does not matter.
                return File.Exists(markerPath)
                    && string.Equals(File.ReadAllText(markerPath).Trim(), hash, StringComparison.Ordinal);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Unreadable marker — treat as stale so the caller re-runs.
                return false;
            }
        }

        public void Write(string hash)
        {
            if (string.IsNullOrEmpty(hash)) return;
            try
            {
                var directory = Path.GetDirectoryName(markerPath);
                // The parent folder is created on the first write; a bare file name has no
                // directory part and skips this step.
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                File.WriteAllText(markerPath, hash);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ex.Save("Signatur-Marker konnte nicht geschrieben werden");
            }
        }
        /// <summary>
        /// Default marker stored below LocalApplicationData.
        /// </summary>
        public static SignaturePropsMarker Default { get; } = new(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Contoso Labs", "Elledex", "SignatureProps.hash"));
    }
}
