using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Elledex.Extensions;
using Elledex.Mapi;

namespace Elledex.Module.Win.Drop;

/// <summary>Temp folders for dropped mail files, and their disposal through <see cref="FileBOExtensions.DiscardOwnedTempFiles"/>.</summary>
public static class MailTempFolder
{
	/// <summary>
	/// Name prefix of every temp folder this class creates under the temp root.
	/// </summary>
	public const string FolderPrefix = "Elledex_MailDrop_";

	/// <summary>A temp copy is used for every effect except a plain move.</summary>
	public static bool UseTempCopy(DragDropEffects effect) => effect != DragDropEffects.Move;

	/// <summary>
	/// Copies <paramref name="sources"/> into a fresh <c>Elledex_MailDrop_&lt;guid&gt;</c> folder under <paramref name="tempRoot"/>
	/// (default the system temp path) and returns the copies' paths.
	/// </summary>
	public static IReadOnlyList<string> CopyToNewFolder(IReadOnlyCollection<string> sources, string? tempRoot = null)
		=> PlaceInNewFolder(sources, move: false, tempRoot);

	/// <summary>
	/// Copies or moves <paramref name="sources"/> into a fresh folder and returns the new paths. If one file fails, the files already placed
	/// are deleted (copies) or moved back (moves), the folder is deleted and the exception is rethrown.
	/// </summary>
	public static IReadOnlyList<string> PlaceInNewFolder(IReadOnlyCollection<string> sources, bool move, string? tempRoot = null)
	{
		if (sources is null || sources.Count == 0) return [];
		// The "N" GUID format gives 32 hex digits with no dashes. Each call gets its own folder,
		// so separate drops never share one.
		var folder = Path.Combine(tempRoot ?? Path.GetTempPath(), FolderPrefix + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(folder);
		var copies = new List<string>(sources.Count);
		var placedSources = new List<string>(sources.Count);
		try
		{
			foreach (var source in sources)
			{
				// File.Copy and File.Move without overwrite throw on an existing target. A unique
				// name keeps two sources with the same file name apart.
				var target = UniquePath(folder, Path.GetFileName(source));
				if (move) File.Move(source, target);
				else File.Copy(source, target);
				copies.Add(target);
				placedSources.Add(source);
			}
			return copies;
		}
		catch
		{
			// Only files already placed are removed (or moved back); the file that failed was never added to
			// copies.
			for (var i = 0; i < copies.Count; i++)
				try
				{
					if (move) File.Move(copies[i], placedSources[i]);
					else File.Delete(copies[i]);
				}
				catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
			try
			{
				// This delete is non-recursive. It fails if anything is left in the folder, and
				// that failure is swallowed.
				Directory.Delete(folder);
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
			// A bare throw keeps the original exception and its stack trace.
			throw;
		}
	}

	/// <summary>Thin delegate to <see cref="FileBOExtensions.DiscardOwnedTempFiles"/> with a synthetic <see cref="MailItem"/>.</summary>
	public static void Discard(string path) => new MailItem { SourceFilePath = path, OwnsSourceFile = true }.DiscardOwnedTempFiles();

	/// <summary>The first free name in <paramref name="folder"/>: the file name itself, then "name (2).ext", "name (3).ext" and so on.</summary>
	private static string UniquePath(string folder, string fileName)
	{
		var candidate = Path.Combine(folder, fileName);
		var stem = Path.GetFileNameWithoutExtension(fileName);
		var extension = Path.GetExtension(fileName);
		// Numbering starts at 2: if "a.msg" is taken, the next tries are "a (2).msg", then "a
		// (3).msg".
		for (var n = 2; File.Exists(candidate); n++)
			candidate = Path.Combine(folder, $"{stem} ({n}){extension}");
		return candidate;
	}
}
