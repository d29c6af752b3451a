using System.Data.Common;
using System.Security.Cryptography;

namespace Elledex.Xpo;

/// <summary>
/// How new Guid keys are made (see ElledexBaseObjectGuid).
/// </summary>
public enum GuidGenerationKind
{
    /// <summary>Plain random Guids.</summary>
    Random,
    /// <summary>Time-ordered in SQL Server's uniqueidentifier sort order (time in the last six bytes).</summary>
    SequentialSqlServer,
    /// <summary>Time-ordered in byte order (time in the first six bytes), as PostgreSQL sorts uuid.</summary>
    SequentialByteOrder,
}

/// <summary>
/// XPO settings that depend on the database.
/// </summary>
public static class XpoHelper
{
    private static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();
    private static readonly object SyncRoot = new();
    private static long lastTimestamp;

    public static GuidGenerationKind GuidGeneration { get; set; } = GuidGenerationKind.Random;

    /// <summary>
    /// Chooses the Guid generation for the database the connection string names: time-ordered keys
    /// keep the primary key index of SQL Server and PostgreSQL from fragmenting; any other or an
    /// unknown provider gets random Guids.
    /// </summary>
    public static void SetGuidGenerationSettings(string connectionString)
    {
        GuidGeneration = GetProvider(connectionString) switch
        {
            "MSSqlServer" or "MSSqlServerAzure" => GuidGenerationKind.SequentialSqlServer,
            "Postgres" or PostgreSqlCitextConnectionProvider.XpoProviderTypeString => GuidGenerationKind.SequentialByteOrder,
            _ => GuidGenerationKind.Random,
        };
    }

    /// <summary>
    /// The value of the connection string's "XpoProvider" key, or "" when it has none or cannot be parsed.
    /// </summary>
    public static string GetProvider(string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString)) return string.Empty;
        try
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            return builder.TryGetValue("XpoProvider", out object value) ? value?.ToString()?.Trim() ?? string.Empty : string.Empty;
        }
        catch (ArgumentException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// A new Guid made the way GuidGeneration says. Sequential Guids carry the milliseconds since
    /// 1970 (strictly increasing within the process) and ten random bytes.
    /// </summary>
    public static Guid NewGuid()
    {
        if (GuidGeneration == GuidGenerationKind.Random)
        {
            return Guid.NewGuid();
        }

        long timestamp;
        lock (SyncRoot)
        {
            timestamp = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), lastTimestamp + 1);
            lastTimestamp = timestamp;
        }
        byte[] random = new byte[10];
        Rng.GetBytes(random);

        // Six timestamp bytes, most significant first.
        byte[] time = new byte[6];
        for (int i = 0; i < 6; i++)
        {
            time[i] = (byte)(timestamp >> (8 * (5 - i)));
        }

        byte[] bytes = new byte[16];
        if (GuidGeneration == GuidGenerationKind.SequentialSqlServer)
        {
            // SQL Server compares bytes 10..15 first.
            Buffer.BlockCopy(random, 0, bytes, 0, 10);
            Buffer.BlockCopy(time, 0, bytes, 10, 6);
            return new Guid(bytes);
        }

        // Byte order as stored (big-endian in the first three fields): the Guid(byte[]) constructor
        // reads the first four, then two and two bytes little-endian, so they are reversed here.
        Buffer.BlockCopy(time, 0, bytes, 0, 6);
        Buffer.BlockCopy(random, 0, bytes, 6, 10);
        Array.Reverse(bytes, 0, 4);
        Array.Reverse(bytes, 4, 2);
        Array.Reverse(bytes, 6, 2);
        return new Guid(bytes);
    }
}
