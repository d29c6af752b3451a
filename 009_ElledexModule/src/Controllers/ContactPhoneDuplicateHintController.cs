/*
 * Warns the user after a save when a phone number that was added or edited on the current contact
 * now appears more than once on that same contact. Before the save, the Committing handler records
 * the normalized numbers of new or modified phone entries. After the save, the Committed handler
 * counts all of the contact's normalized numbers, keeps only the recorded ones that occur more
 * than once, and shows them in one info box. The shared list carries state between the two events,
 * so Committing must run before Committed for the same save.
 */
using System.ComponentModel;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using DevExpress.ExpressApp;

namespace Elledex.Module.Controllers;

/// <summary>
/// Hinweis bei Telefonnummern-Änderungen: gleiche Nummer bereits bei diesem Kontakt eingetragen
/// </summary>
public class ContactPhoneDuplicateHintController : BusinessObjectDetailViewController<Contact>
{
    /// <summary>
    /// Normalized numbers of phone entries that are new or modified in the current save, filled in
    /// Committing and read in Committed; an empty list means no hint.
    /// </summary>
    private readonly List<string> _changedPureNumbers = [];

    protected override void OnActivated()
    {
        base.OnActivated();
        ObjectSpace.Committing += ObjectSpace_Committing;
        ObjectSpace.Committed += ObjectSpace_Committed;
    }

    protected override void OnDeactivated()
    {
        ObjectSpace.Committing -= ObjectSpace_Committing;
        ObjectSpace.Committed -= ObjectSpace_Committed;
        base.OnDeactivated();
    }

    private void ObjectSpace_Committing(object? sender, CancelEventArgs e)
    {
        // Cleared first, so a save that returns early (no contact, deleted contact) keeps no
        // numbers from an earlier save.
        _changedPureNumbers.Clear();
        if (CurrentObject == null || CurrentObject.IsDeleted)
        {
            return;
        }

        // Changes are read before the commit, because afterwards the entries no longer report as
        // new or modified. Numbers that normalize to null or empty are dropped.
        _changedPureNumbers.AddRange(
            CurrentObject.PhoneNumbers
                .Where(p => p.IsNewObject || p.ClassInfo.HasModifications(p))
                .Select(p => PhoneNumber.ToPureNumber(p.Number))
                .Distinct()
                .Where(x => !string.IsNullOrEmpty(x))!);
    }

    private void ObjectSpace_Committed(object? sender, EventArgs e)
    {
        if (CurrentObject == null || CurrentObject.IsDeleted || _changedPureNumbers.Count == 0)
        {
            return;
        }

        // Copied and cleared before checking, so the next save starts with an empty list.
        var changed = _changedPureNumbers.ToList();
        _changedPureNumbers.Clear();

        // Only numbers changed in this save are tested, so an old duplicate that wasn't touched
        // gives no hint. Example: normalized numbers A, A, B with A changed gives duplicates [A].
        var duplicates = CurrentObject.PhoneNumbers
            .Select(p => PhoneNumber.ToPureNumber(p.Number))
            .Where(x => !string.IsNullOrEmpty(x) && changed.Contains(x))
            .GroupBy(x => x)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToList();

        if (duplicates.Count > 0)
        {
            Application.ShowInfoBox(
                "Diese Telefonnummer ist bei diesem Kontakt mehrfach eingetragen:\n\n" +
                string.Join("\n", duplicates),
                "Doppelte Telefonnummer");
        }
    }
}
