/*
 * Encrypts strings with AES before XPO stores them and decrypts them on load, keeping the result
 * as Base64 text. ConvertToStorageType puts a fresh random IV in front of the ciphertext, and
 * ConvertFromStorageType splits the first 16 bytes off as the IV and decrypts the rest with the
 * same static key. Null and whitespace-only values pass through unchanged in both directions, and
 * stored values that are not Base64 or fail to decrypt are returned as they are.
 */
using DevExpress.Xpo.Metadata;

using System;
using System.Security.Cryptography;
using System.Text;
namespace Elledex.Module.Helpers;

/// <summary>
/// Speichert Texte AES-verschlüsselt in der Datenbank.
/// </summary>
public sealed class EncryptedStringConverter : ValueConverter
{
    /// <summary>
    /// Both directions use this key, so text written with one key cannot be read back with another.
    /// </summary>
    private static readonly byte[] Key = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");

    /// <summary>
    /// Was als Rohwert in der Datenbank landet.
    /// </summary>
    public override Type StorageType => typeof(string);

    public override object? ConvertToStorageType(object? value)
    {
        if (value == null)
            return null;

        string? decryptedString = value.ToString();

        // Whitespace-only text is stored as is; the read path skips the same values, so they
        // round-trip.
        if (string.IsNullOrWhiteSpace(decryptedString))
            return decryptedString;

        using (Aes aesProcessor = Aes.Create())
        {
            aesProcessor.Key = Key;
            // A new IV on every write stores the same text differently each time; reading recovers
            // the IV from the stored prefix.
            aesProcessor.GenerateIV();

            using (ICryptoTransform encryptor = aesProcessor.CreateEncryptor())
            {
                byte[] plainBytes = Encoding.UTF8.GetBytes(decryptedString);
                byte[] cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

                // Format: [ IV (16 Bytes) ] + [ Verschlüsselte Daten ]
                byte[] resultBytes = new byte[aesProcessor.IV.Length + cipherBytes.Length];
                System.Buffer.BlockCopy(aesProcessor.IV, 0, resultBytes, 0, aesProcessor.IV.Length);
                System.Buffer.BlockCopy(cipherBytes, 0, resultBytes, aesProcessor.IV.Length, cipherBytes.Length);

                return Convert.ToBase64String(resultBytes);
            }
        }
    }

    public override object? ConvertFromStorageType(object? value)
    {
        if (value == null)
            return null;

        string? encryptedString = value.ToString();

        if (string.IsNullOrWhiteSpace(encryptedString))
            return encryptedString;

        try
        {
            byte[] inputBytes = Convert.FromBase64String(encryptedString);
            // Too short to hold an IV, so the value cannot be this converter's output and is
            // returned unchanged.
            if (inputBytes.Length < 16)
                return encryptedString;

            using (Aes aesProcessor = Aes.Create())
            {
                aesProcessor.Key = Key;

                // IV extrahieren (16 Bytes)
                byte[] iv = new byte[16];
                byte[] cipherBytes = new byte[inputBytes.Length - 16];

                Buffer.BlockCopy(inputBytes, 0, iv, 0, 16);
                Buffer.BlockCopy(inputBytes, 16, cipherBytes, 0, cipherBytes.Length);

                aesProcessor.IV = iv;

                using (ICryptoTransform decryptor = aesProcessor.CreateDecryptor())
                {
                    byte[] plainBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
                    return Encoding.UTF8.GetString(plainBytes);
                }
            }
        }
        catch (FormatException)
        {
            // Input that is not Base64, such as unencrypted text, is returned as stored instead of
            // failing the load.
            return encryptedString;
        }
        catch (CryptographicException)
        {
            // Bad padding or corrupt data also yields the raw stored string.
            return encryptedString;
        }
    }
}
