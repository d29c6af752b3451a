/*
 * Pure helpers for the dialog shown for a mail that is already filed. Decide classifies the mail
 * by where it is filed relative to the target task, the Ask and Describe methods build the German
 * dialog text, and ParseLinkChoice maps the pressed caption back to a choice. The caption
 * constants feed both the option lists and the parser, so the texts shown and the texts parsed
 * stay identical.
 */
namespace Elledex.Module.Win.Services;

// Entscheiden und Formulieren für eine schon abgelegte Mail, synchron ohne Oberfläche.
public static class FiledMailRules {

    public const string LinkHereText = "Hier verlinken";
    public const string ShowTasksText = "Vorgang anzeigen";
    public const string CancelText = "Abbrechen";
    // Ziel ist ein noch zu wählender Vorgang, „Hier verlinken“ passt dann nicht.
    public const string LinkInTaskText = "In Vorgang verlinken";

    /// <summary>
    /// Order matters: a mail filed both in the target and in other tasks counts as AlreadyInTarget,
    /// and a null or empty list means it is not filed yet.
    /// </summary>
    public static FiledMailDecision Decide(IReadOnlyList<FiledMailTask> filedIn, Guid targetTaskOid) {
        if (filedIn == null || filedIn.Count == 0) {
            return FiledMailDecision.File;
        }
        if (!filedIn.Any(x => x.TaskOid == targetTaskOid)) {
            return FiledMailDecision.InOtherTasks;
        }
        return FiledMailDecision.AlreadyInTarget;
    }

    /// <summary>
    /// Both link captions map to Link, while any other answer falls through to Cancel, including
    /// null, the cancel caption or an unknown text.
    /// </summary>
    public static FiledMailLinkChoice ParseLinkChoice(string answer) {
        return answer switch {
            LinkHereText or LinkInTaskText => FiledMailLinkChoice.Link,
            ShowTasksText => FiledMailLinkChoice.Show,
            _ => FiledMailLinkChoice.Cancel,
        };
    }

    /// <summary>
    /// LinkOptions goes with AskLinkOrShow for a known target, and LinkInTaskOptions goes with the
    /// variant without one.
    /// </summary>
    public static IReadOnlyList<string> LinkOptions { get; } = [LinkHereText, ShowTasksText, CancelText];
    public static IReadOnlyList<string> LinkInTaskOptions { get; } = [LinkInTaskText, ShowTasksText, CancelText];

    // Der Eintrag, der verlinkt wird: der älteste.
    public static FiledMailTask PickEntryToLink(IReadOnlyList<FiledMailTask> filedIn) {
        // Entries without an entry Oid are skipped and a missing FiledOn sorts last; the result is
        // null when nothing qualifies.
        return (filedIn ?? []).Where(x => x.EntryOid != Guid.Empty)
                              .OrderBy(x => x.FiledOn ?? DateTime.MaxValue)
                              .FirstOrDefault();
    }

    public static string DescribeOpenedInstead(IReadOnlyCollection<(string Subject, IReadOnlyList<FiledMailTask> FiledIn)> mails) {
        bool one = mails.Count == 1;
        // The number of mails drives the mail wording and the distinct task count across all mails
        // drives the task wording, so two mails in the same task read as plural mails but a single
        // task.
        bool single = mails.SelectMany(x => x.FiledIn).Select(x => x.TaskOid).Distinct().Count() == 1;
        return $"{(one ? "Die E-Mail ist" : "Die E-Mails sind")} bereits abgelegt und {(one ? "wurde" : "wurden")} nicht noch einmal importiert. " +
               $"{(single ? "Der Vorgang wird" : "Die Vorgänge werden")} geöffnet.{Environment.NewLine}{Environment.NewLine}" +
               string.Join(Environment.NewLine, mails.Select(x =>
                   $"„{SubjectOrPlaceholder(x.Subject)}“: {string.Join(", ", x.FiledIn.Select(t => t.Describe()))}"));
    }

    public static string AskLinkOrShow(IReadOnlyCollection<(string Subject, IReadOnlyList<FiledMailTask> FiledIn)> mails) =>
            AskLinkOrShow(mails, true);

    // targetKnown: der Zielvorgang steht fest, „Hier verlinken" ist die Aktion.
    // Ohne Ziel ist „In Vorgang verlinken" die Aktion.
    public static string AskLinkOrShow(IReadOnlyCollection<(string Subject, IReadOnlyList<FiledMailTask> FiledIn)> mails, bool targetKnown) {
        bool one = mails.Count == 1;
        // One line per mail with its subject and every task it is filed in; the closing sentence
        // about showing tasks is worded by mail count, not task count.
        string list = string.Join(Environment.NewLine,
            mails.Select(x => $"„{SubjectOrPlaceholder(x.Subject)}“: {string.Join(", ", x.FiledIn.Select(t => t.Describe()))}"));
        string lead = targetKnown
            ? $"{(one ? "Die E-Mail ist" : "Die E-Mails sind")} bereits in einem anderen Vorgang abgelegt:"
            : $"{(one ? "Die E-Mail ist" : "Die E-Mails sind")} bereits abgelegt:";
        string offer = targetKnown
            ? "„Hier verlinken“ legt sie als Verknüpfung in diesem Vorgang an, die Datei wird nicht noch einmal abgelegt."
            : "„In Vorgang verlinken“ legt sie als Verknüpfung in einem Vorgang an, den Sie danach wählen oder neu anlegen, die Datei wird nicht noch einmal abgelegt.";
        return $"{lead}{Environment.NewLine}{Environment.NewLine}{list}{Environment.NewLine}{Environment.NewLine}" +
               $"{offer} „{ShowTasksText}“ öffnet {(one ? "den Vorgang" : "die Vorgänge")}.";
    }

    // Auch ein leerer Betreff darf im Dialog nicht leer erscheinen.
    private static string SubjectOrPlaceholder(string subject) =>
            string.IsNullOrWhiteSpace(subject) ? "(ohne Betreff)" : subject;
}
