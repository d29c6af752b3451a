using System;
using System.Collections.Generic;
using System.Linq;
using Elledex.Extensions;
using Elledex.Mail;

namespace Elledex.Module.Win.Drop;

/// <summary>The file-drop decisions behind the nav bar's drop handlers: which dropped files are mails, when to delete the originals, and which
/// files are handed on as temp copies.</summary>
public static class NavBarMailDrop
{
	/// <summary>Splits dropped files into mails and a remainder. A mail must carry a mail extension and pass <paramref name="exists"/>;
	/// order kept.</summary>
	public static (IReadOnlyList<string> Mails, IReadOnlyList<string> Others) SplitFileDrop(IEnumerable<string>? files, Func<string, bool> exists)
	{
		ArgumentNullException.ThrowIfNull(exists);
		// Null and empty paths are dropped here, so they end up in neither list.
		var existing = (files ?? []).Where(x => !string.IsNullOrEmpty(x)).ToList();
		var mails = existing.Where(x => MailFormatDetector.HasMailExtension(x) && exists(x)).ToList();
		// Except works as a set. A path that is also a mail never appears in Others, and a
		// repeated non-mail path appears there only once.
		return (mails, existing.Except(mails).ToList());
	}

	/// <summary>Splits file-group contents into mails and a remainder by <paramref name="isMailFile"/>; order kept.</summary>
	public static (IReadOnlyList<string> Mails, IReadOnlyList<string> Others) SplitContents(IEnumerable<string>? files, Func<string, bool> isMailFile)
	{
		ArgumentNullException.ThrowIfNull(isMailFile);
		var existing = (files ?? []).Where(x => !string.IsNullOrEmpty(x)).ToList();
		var mails = existing.Where(isMailFile).ToList();
		return (mails, existing.Except(mails).ToList());
	}

	/// <summary>The originals are deleted when Shift is pressed or when the files are moved into the application.</summary>
	public static bool DeleteOriginals(bool shiftPressed, bool moveToElledexFile) => shiftPressed || moveToElledexFile;

	/// <summary>Pairs each mail file with its temp-copy flag: with <paramref name="processOriginals"/> the originals are handed on untouched,
	/// otherwise temp copies are made and handed on instead. Order kept.</summary>
	public static IReadOnlyList<MailDropFile> ForFileDrop(IReadOnlyCollection<string> mailFiles, bool processOriginals, string? tempRoot = null)
	{
		// Without processOriginals, the files are copied and flagged deletable, and the originals
		// stay untouched. Null or empty input gives an empty list.
		if (!processOriginals) return MailTempFolder.PlaceInNewFolder(mailFiles, move: false, tempRoot).Select(x => new MailDropFile(x, true)).ToList();
		// Null input gives an empty list here as well.
		return (mailFiles ?? []).Select(x => new MailDropFile(x, false)).ToList();
	}

	/// <summary>Moves the given mail files into a fresh temp folder and hands them on as temp copies.</summary>
	public static IReadOnlyList<MailDropFile> ForContents(IReadOnlyCollection<string> mailFiles, string? tempRoot = null)
		=> MailTempFolder.PlaceInNewFolder(mailFiles, move: true, tempRoot).Select(x => new MailDropFile(x, true)).ToList();
}
