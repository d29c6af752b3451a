namespace Elledex;

/// <summary>
/// Helpers on streams.
/// </summary>
public static class StreamExtensions
{
    /// <summary>
    /// Copies the rest of the stream into a new MemoryStream, positioned at its start; the source
    /// can be closed afterwards.
    /// </summary>
    public static MemoryStream CopyToMemory(this Stream source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var memory = new MemoryStream();
        source.CopyTo(memory);
        memory.Position = 0;
        return memory;
    }
}
