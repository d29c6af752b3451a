/*
 * Persists queued mail worker items as one JSON file each, in a directory the getDirectory
 * delegate supplies, and runs every file operation on the thread pool through Task.Run. Saving
 * sets Version to 1. When the item has no path yet, or the optional flag delegate returns true,
 * saving also builds the path as MailID plus ".json". Loading reads every non-empty *.json file
 * and records unreadable files as failures instead of aborting. Deleting first moves the file into
 * the temp directory and then removes it.
 */
using System.Threading.Tasks;
using Elledex.Extensions;
using Elledex.Mapi;

namespace Elledex.Module.Win.Services;

public sealed class FileMailWorkerItemStore(
	Func<string> getDirectory,
	Func<bool> alwaysUseDefaultPath = null) : IMailWorkerItemStore {

	public Task SaveAsync(
		MailWorkerItem item, CancellationToken cancellationToken = default) {

		ArgumentNullException.ThrowIfNull(item);
		return Task.Run(() => Save(item), cancellationToken);
	}

	public Task<MailWorkerItemLoadResult> LoadAllAsync(
		CancellationToken cancellationToken = default) {

		return Task.Run(() => LoadAll(cancellationToken), cancellationToken);
	}

	public Task DeleteAsync(
		MailWorkerItem item, CancellationToken cancellationToken = default) {

		ArgumentNullException.ThrowIfNull(item);
		return Task.Run(() => Delete(item), cancellationToken);
	}

	/// <summary>
	/// The directory is read from the delegate on every call, so a changed setting applies to the
	/// next operation; Create does nothing when the directory already exists.
	/// </summary>
	private DirectoryInfo EnsureDirectory() {
		var directory = new DirectoryInfo(getDirectory());
		directory.Create();
		return directory;
	}

	private void Save(MailWorkerItem item) {
		var directory = EnsureDirectory();
		item.Version = 1;

		if (item.FilePath.IsEmptyOrWhiteSpace() || alwaysUseDefaultPath?.Invoke() == true) {
			// MailID is checked only when it becomes the file name; an existing FilePath is reused
			// unchecked.
			EnsureValidFileName(item.MailID);
			item.FilePath = Path.Combine(directory.FullName, item.MailID + ".json");
		}

		item.SaveToJsonFile(item.FilePath);
	}

	/// <summary>
	/// Rejecting "." and ".." along with invalid characters keeps the combined path pointing at a
	/// file inside the directory.
	/// </summary>
	private static void EnsureValidFileName(string mailId) {
		var invalid = mailId.IsEmptyOrWhiteSpace()
			|| mailId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
			|| mailId == "." || mailId == "..";
		if (invalid) {
			throw new ArgumentException(
				"Die MailID des Eintrags ist leer oder enthält Zeichen, die in einem Dateinamen nicht erlaubt sind.",
				nameof(mailId));
		}
	}

	private MailWorkerItemLoadResult LoadAll(CancellationToken cancellationToken) {
		var items = new List<MailWorkerItem>();
		var failures = new List<MailWorkerItemLoadFailure>();
		// ToArray takes the file list before any file is read, so the loop works on a fixed
		// snapshot.
		foreach (var file in EnsureDirectory().EnumerateFiles("*.json")
			.Where(x => x.Length > 0).ToArray()) {

			cancellationToken.ThrowIfCancellationRequested();
			try {
				var item = file.FullName.LoadFromJsonFile<MailWorkerItem>()
					?? throw new InvalidDataException("Die Datei enthält keinen Eintrag.");
				// The stored path is replaced by the path where the file was actually found, so
				// later Save and Delete calls target that file.
				item.FilePath = file.FullName;
				items.Add(item);
			}
			catch (Exception ex) {
				failures.Add(new MailWorkerItemLoadFailure(file.FullName, ex));
			}
		}

		return new MailWorkerItemLoadResult(items, failures);
	}

	private static void Delete(MailWorkerItem item) {
		if (item.FilePath.IsEmptyOrWhiteSpace() || !File.Exists(item.FilePath)) {
			return;
		}

		// The parked copy keeps the original file name, and overwrite replaces a leftover copy
		// with the same name.
		var parkedPath = Path.Combine(
			Path.GetTempPath(), Path.GetFileName(item.FilePath));
		try {
			File.Move(item.FilePath, parkedPath, overwrite: true);
		}
		catch (FileNotFoundException) {
			return;
		}

		File.Delete(parkedPath);
	}
}
