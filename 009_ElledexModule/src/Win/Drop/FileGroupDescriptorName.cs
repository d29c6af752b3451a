using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Elledex.Module.Win.Drop;

/// <summary>
/// Raw "FileGroupDescriptor" payloads from file-group drags.
/// </summary>
/// <remarks>
/// The Unicode format is read first and the ANSI format is the fallback. <see cref="ToSafeFileName"/> turns a raw name into one usable on disk,
/// <see cref="ReadRaw(IDataObject)"/> and <see cref="ReadAllRaw(IDataObject)"/> read the names, and <see cref="IsPresent"/> covers the format probe.
/// </remarks>
internal static class FileGroupDescriptorName
{
	/// <summary>The ANSI and Unicode descriptor formats.</summary>
	public const string AnsiFormat = "FileGroupDescriptor", UnicodeFormat = "FileGroupDescriptorW";

	/// <summary><see cref="FileNameOffset"/> is the first entry's <c>cFileName</c> measured from the start of the group (the 4-byte item count
	/// plus <see cref="EntryNameOffset"/>); <see cref="EntryNameOffset"/> is the name field's offset inside a single entry.</summary>
	private const int FileNameOffset = 76, EntryNameOffset = 72, EntrySizeUnicode = 592, EntrySizeAnsi = 332, MaxPath = 260;

	/// <summary>Whether either descriptor format is present.</summary>
	public static bool IsPresent(IDataObject data) => data.GetDataPresent(UnicodeFormat) || data.GetDataPresent(AnsiFormat);

	/// <summary>Strips directory components, replaces every <see cref="Path.GetInvalidFileNameChars"/> character with an underscore after
	/// <see cref="NormalizationForm.FormC"/> normalisation, and trims leading whitespace and trailing spaces and dots. <c>null</c> when nothing is left.</summary>
	public static string? ToSafeFileName(string? rawName)
	{
		if (string.IsNullOrEmpty(rawName)) return null;
		var invalid = Path.GetInvalidFileNameChars();
		// GetFileName drops any directory part first, so a raw "dir\\report.msg" becomes
		// "report.msg". Normalising to FormC before the scan means composed characters are the
		// ones checked.
		var chars = Path.GetFileName(rawName.Normalize(NormalizationForm.FormC)).ToCharArray();
		for (var i = 0; i < chars.Length; i++)
			if (Array.IndexOf(invalid, chars[i]) >= 0) chars[i] = '_';
		// Windows does not keep trailing spaces or dots in names, so they go. A name of only dots,
		// such as "..", ends empty and yields null.
		var name = new string(chars).TrimStart().TrimEnd([' ', '.']);
		return name.Length == 0 ? null : name;
	}

	/// <summary>The first name of the group: the Unicode format is tried first, and the ANSI format whenever the Unicode read comes up empty.
	/// <c>null</c> when neither format can be read.</summary>
	public static string? ReadRaw(IDataObject data)
	{
		if (data.TryGetData(UnicodeFormat, out MemoryStream? wideStream) && wideStream is not null)
		{
			var wide = ReadRaw(wideStream.ToArray(), unicode: true);
			// An empty Unicode name counts as unreadable and falls through to the ANSI format.
			if (!string.IsNullOrEmpty(wide)) return wide;
		}
		return data.TryGetData(AnsiFormat, out MemoryStream? ansiStream) && ansiStream is not null
			? ReadRaw(ansiStream.ToArray(), unicode: false)
			: null;
	}

	/// <summary>All names of the group: the Unicode format is tried first, and the ANSI format when the Unicode read yields no first name.
	/// Empty when neither format can be read.</summary>
	public static IReadOnlyList<string> ReadAllRaw(IDataObject data)
	{
		if (data.TryGetData(UnicodeFormat, out MemoryStream? wideStream) && wideStream is not null)
        {
			var wide = ReadAllRaw(wideStream.ToArray(), unicode: true);
			if (wide.Count > 0 && !string.IsNullOrEmpty(wide[0])) return wide;
		}
		return data.TryGetData(AnsiFormat, out MemoryStream? ansiStream) && ansiStream is not null
            ? ReadAllRaw(ansiStream.ToArray(), unicode: false)
			: [];
	}

	/// <summary>
	/// Whole-group decode. The header's <c>cItems</c> gives the entry count, capped to the entries the buffer can hold, and each name is read at
	/// <c>entrySize·i</c>. With one entry or too short a buffer, only the first name is returned.
	/// </summary>
	internal static IReadOnlyList<string> ReadAllRaw(byte[] descriptor, bool unicode)
    {
		var entrySize = unicode ? EntrySizeUnicode : EntrySizeAnsi;
		// Fewer than 4 bytes counts as zero entries and takes the single-name path.
		var count = descriptor.Length >= 4 ? BitConverter.ToInt32(descriptor, 0) : 0;
		// Before the loop runs, the buffer must hold the header plus two whole entries. Otherwise
		// only the first name is read, at FileNameOffset.
		if (count <= 1 || descriptor.Length < 4 + entrySize * 2)
			return [ReadRaw(descriptor, unicode)];
		// The count is capped to the entries the buffer really holds. For example, Unicode, cItems
		// 10 and a 1188-byte buffer give (1188-4)/592 = 2 entries.
		count = Math.Min(count, (descriptor.Length - 4) / entrySize);
		var names = new List<string>(count);
		for (var i = 0; i < count; i++)
			names.Add(ReadName(descriptor, 4 + i * entrySize + EntryNameOffset, unicode));
		return names;
	}

	/// <summary>Reads a NUL-terminated UTF-16 (or ANSI) filename starting at <paramref name="start"/>, stopping at the first NUL or after
	/// <see cref="MaxPath"/> characters.</summary>
	private static string ReadName(byte[] descriptor, int start, bool unicode)
    {
		if (unicode)
        {
			// "& ~1" rounds down to an even byte count, so the UTF-16 decode never receives half a
			// character. The cap is 520 bytes, which is 260 characters.
			var cap = Math.Min(MaxPath * 2, descriptor.Length - start) & ~1;
			var decoded = Encoding.Unicode.GetString(descriptor, start, cap);
			var end = decoded.IndexOf('\0');
			return end < 0 ? decoded : decoded[..end];
		}
		var limit = Math.Min(MaxPath, descriptor.Length - start);
		// The search is bounded by limit. Without a NUL, the name runs to the end of that window.
		var cut = Array.IndexOf(descriptor, (byte)0, start, limit);
		var chars = new char[(cut < 0 ? start + limit : cut) - start];
		// Each byte is widened straight to a char, so bytes above 0x7F become Latin-1 code points
		// and not the ANSI code page.
		for (var i = 0; i < chars.Length; i++) chars[i] = (char)descriptor[start + i];
		return new string(chars);
	}

	/// <summary>Decoder behind <see cref="ReadRaw(IDataObject)"/>: the NUL-terminated name field at <see cref="FileNameOffset"/>,
	/// UTF-16LE for the Unicode format and ANSI for its pre-Unicode sibling.</summary>
	private static string ReadRaw(byte[] descriptor, bool unicode)
    {
		// A buffer that ends at or before the name field gives an empty string, which the caller
		// treats as unreadable.
		if (descriptor.Length <= FileNameOffset) return string.Empty;
		if (unicode)
        {
			// Subtraction binds tighter than "&", so this is (Length - 76) rounded down to an even
			// byte count.
			var decoded = Encoding.Unicode.GetString(descriptor, FileNameOffset, descriptor.Length - FileNameOffset & ~1);
			var end = decoded.IndexOf('\0');
			return end < 0 ? decoded : decoded[..end];
		}
		var cut = Array.IndexOf(descriptor, (byte)0, FileNameOffset);
		if (cut < 0) cut = descriptor.Length;
		var chars = new char[cut - FileNameOffset];
		for (var i = 0; i < chars.Length; i++) chars[i] = (char)descriptor[FileNameOffset + i];
		return new string(chars);
	}
}
