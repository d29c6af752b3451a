using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Elledex.Module.Drop;

namespace Elledex.Module.Win.Drop;

/// <summary>
/// Normalises a WinForms <see cref="DragEventArgs"/> into a <see cref="DropPayload"/>: reads dropped files, text, a bitmap as PNG bytes and
/// file-group contents, captures keyboard modifiers, and flattens <see cref="DragDropEffects"/> to <see cref="DropEffect"/>.
/// </summary>
public sealed class WinFormsDropReader(DragEventArgs e) : IDropPayloadReader
{
	/// <summary>Outlook message drag format and the per-item contents format of file-group drags.</summary>
	private const string OutlookMessagesFormat = "RenPrivateMessages", FileContentsFormat = "FileContents";

	/// <summary>Mask for the lowest three effect bits.</summary>
	private const int DropEffectMask = 7;

	/// <summary>
	/// Text, bitmap and file-group contents are read only when the drag carries neither a file drop
	/// nor Outlook messages.
	/// </summary>
	public DropPayload Read()
	{
		var data = e.Data;
		var hasFileDrop = data.GetDataPresent(DataFormats.FileDrop);
		var hasOutlookMessages = data.GetDataPresent(OutlookMessagesFormat);
		// A file drop that also carries text therefore yields only its files.
		var textOnly = !hasFileDrop && !hasOutlookMessages;
		return new DropPayload
		{
			Files = hasFileDrop ? ReadFiles(data) : [],
			HasOutlookMessages = hasOutlookMessages,
			Text = textOnly && data.GetDataPresent(DataFormats.Text) && data.TryGetData(DataFormats.Text, out string? text) ? text : null,
			BitmapPng = textOnly && data.GetDataPresent(DataFormats.Bitmap) ? ReadBitmapAsPng(data) : default,
			Contents = textOnly && FileGroupDescriptorName.IsPresent(data) ? ReadContents(data) : [],
			Modifiers = DropModifiersWin.From(e),
			AllowedEffects = ToDropEffect(e.AllowedEffect),
			Effect = ToDropEffect(e.Effect)
		};
	}

	/// <summary>
	/// The paths of a <see cref="DataFormats.FileDrop"/> drag; empty when they cannot be read.
	/// </summary>
	private static string[] ReadFiles(IDataObject data)
		=> data.TryGetData(DataFormats.FileDrop, out string[]? files) ? [.. files] : [];

	/// <summary>The dropped bitmap encoded as PNG; <c>default</c> when none can be read.</summary>
	private static ReadOnlyMemory<byte> ReadBitmapAsPng(IDataObject data)
	{
		if (!data.TryGetData(DataFormats.Bitmap, out Bitmap? bitmap)) return default;
		using var stream = new MemoryStream();
		// The bitmap is always re-encoded as PNG, whatever format it arrived in.
		bitmap.Save(stream, ImageFormat.Png);
		return stream.ToArray();
	}

	/// <summary>
	/// Reads what a file-group drag carries, up to <paramref name="maxCount"/> entries. Plain file drops and Outlook message drags are left
	/// to their own readers and yield an empty list here.
	/// </summary>
	public static IReadOnlyList<DropContent> ReadFileContents(IDataObject data, int maxCount = int.MaxValue)
		=> !data.GetDataPresent(DataFormats.FileDrop) && !data.GetDataPresent(OutlookMessagesFormat) && FileGroupDescriptorName.IsPresent(data)
			? ReadContents(data, maxCount)
			: [];

	private static DropContent[] ReadContents(IDataObject data, int maxCount = int.MaxValue)
	{
		// The COM view is needed for entries after the first. When the data object has no COM
		// side, those entries read as null and are dropped.
		var com = data as System.Runtime.InteropServices.ComTypes.IDataObject;
		var rawNames = new List<string>();
		// maxCount is applied before names are checked, so entries with unsafe names still count
		// toward the cap.
		rawNames.AddRange(FileGroupDescriptorName.ReadAllRaw(data).Take(maxCount));
		// Entry 0 comes from the managed FileContents format. Every other index goes through the
		// COM reader.
		return ReadContents(rawNames, index => index == 0 && data.TryGetData(FileContentsFormat, out MemoryStream? content) && content is not null
			? content.ToArray()
			: com is null ? null : FileContentsComReader.Read(com, index));
	}

	/// <summary>The decode loop behind <see cref="ReadFileContents"/>: <paramref name="readEntry"/> maps a group index to that entry's bytes,
	/// and an unsafe name drops its entry without shifting the indexes of the ones after it.</summary>
	internal static DropContent[] ReadContents(IReadOnlyList<string> rawNames, Func<int, byte[]?> readEntry)
	{
		var contents = new List<DropContent>(rawNames.Count);
		for (var index = 0; index < rawNames.Count; index++)
		{
			var name = FileGroupDescriptorName.ToSafeFileName(rawNames[index]);
			// Skipping an entry keeps the loop index, so readEntry still gets the entry's real
			// group index.
			if (string.IsNullOrEmpty(name)) continue;
			var entry = readEntry(index);
			// Entries whose bytes cannot be read are dropped along with their names.
			if (entry is not null) contents.Add(new DropContent(name, entry));
		}
		return [.. contents];
	}

	/// <summary>
	/// DragDropEffects → DropEffect, keeping only the bits in <see cref="DropEffectMask"/>.
	/// </summary>
	private static DropEffect ToDropEffect(DragDropEffects effects) => (DropEffect)((int)effects & DropEffectMask);
}
