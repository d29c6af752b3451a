using Elledex.Mapi;

namespace Elledex.Module.Win.Services;

/// <summary>
/// Baut aus dem Ablageergebnis die Folgeschritte für das Mail-Add-In.
/// </summary>
public sealed record MailFilingFollowUp(bool DiscardTempFiles, bool MoveOriginalToRecycleBin, bool MarkInOutlook, bool ShowTask) {
	/// <summary>
	/// Leitet die Folgeschritte aus dem Ergebnis einer Ablage ab.
	/// </summary>
	public static MailFilingFollowUp For(MailFilingResult result) {
		// A null result falls through to the default of a fresh filing: bin the original, mark it
		// and show the case.
		if (result is not null) {
			// A failed filing only clears temp files; the original mail stays untouched.
			if (!result.Filed) {
				return new MailFilingFollowUp(DiscardTempFiles: true, MoveOriginalToRecycleBin: false,
					MarkInOutlook: false, ShowTask: false);
			}
			// Filed and AlreadyFiled are both true here, so this check must come after the Filed
			// test.
			if (result.AlreadyFiled) {
				// Die Mail liegt schon ab: nur aufräumen, markieren und den Vorgang zeigen.
				return new MailFilingFollowUp(DiscardTempFiles: true, MoveOriginalToRecycleBin: false,
					MarkInOutlook: true, ShowTask: true);
			}
		}
		return new MailFilingFollowUp(DiscardTempFiles: false, MoveOriginalToRecycleBin: true, MarkInOutlook: true,
			ShowTask: true);
	}

	/// <summary>
	/// Meldung für E-Mails, die in diesem Vorgang schon abgelegt sind, mit ihrem Betreff.
	/// </summary>
	public static string DescribeAlreadyFiled(System.Collections.Generic.IReadOnlyCollection<string> subjects) {
		// Blank or whitespace subjects are shown as "(ohne Betreff)" so the list never holds empty
		// names.
		var names = subjects
			.Select(x => string.IsNullOrWhiteSpace(x) ? "(ohne Betreff)" : x)
			.ToList();
		// Exactly one subject gives the singular message; zero or several give the list form.
		return names.Count == 1
			? $"Die E-Mail „{names[0]}“ ist in diesem Vorgang schon abgelegt und wurde nicht noch einmal abgelegt."
			: $"Folgende E-Mails sind in diesem Vorgang schon abgelegt und wurden nicht noch einmal abgelegt: {string.Join("; ", names)}";
	}
}
