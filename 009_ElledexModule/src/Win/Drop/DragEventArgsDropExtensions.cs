using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Elledex.Module.Drop;

namespace Elledex.Module.Win.Drop;

/// <summary>
/// Reads a WinForms drop into the platform-independent drop types: the whole payload once, then
/// its parts.
/// </summary>
public static class DragEventArgsDropExtensions
{
	/// <summary>The data of the drop, read once by <see cref="WinFormsDropReader"/>.</summary>
	public static DropPayload GetPayload(this DragEventArgs e) => new WinFormsDropReader(e).Read();

	/// <summary>The modifier state of the drop, from the event's key state.</summary>
	public static DropModifiers GetDropModifiers(this DragEventArgs e) => DropModifiersWin.From(e);

	/// <summary>The dropped text; null when the drop carries none.</summary>
	public static string? GetTextDropFormat(this DragEventArgs e, DropPayload payload) => payload.Text;

	/// <summary>The dropped bitmap as PNG; empty when the drop carries none.</summary>
	public static ReadOnlyMemory<byte> GetBitmapDropFormat(this DragEventArgs e, DropPayload payload) => payload.BitmapPng;

	/// <summary>The file-group contents of the drop; empty when it carries none.</summary>
	public static IReadOnlyList<DropContent> GetFileContentsDropFormat(this DragEventArgs e, DropPayload payload) => payload.Contents;
}
