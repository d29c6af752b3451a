using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Model.Core;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.Xpo;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects.MasterData;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using ListView = DevExpress.ExpressApp.ListView;

namespace Elledex.Module.Win.Controllers;

public class ADImportController : BusinessObjectListViewController<ApplicationUser>
{
    // ✅ PERFORMANCE: Konstanten
    private const string AD_ROLE_PREFIX_OPTIONAL = "org_ID_";
    /// <summary>
    /// CN prefix marking title groups; the text after it becomes ApplicationUser.Title, e.g. CN
    /// "org_ID_Title-Lead" gives "Lead". It is tested before the generic role conversion, so such
    /// groups never turn into roles.
    /// </summary>
    private const string GROUP_Title = "org_ID_Title-";
    /// <summary>
    /// CN prefix marking location groups; every matching group contributes one entry to
    /// OfficeLocation, joined with "; " in case-insensitive sorted order.
    /// </summary>
    private const string GROUP_Location = "org_ID_Location-";
    /// <summary>
    /// File name of the encrypted credential cache, appended to the per-user application-data
    /// folder in CredentialCachePath.
    /// </summary>
    private const string CredentialFile = "ad_credentials.bin";
    /// <summary>
    /// Suffix stripped from group CNs by ConvertGroupNameToRoleName, so a group with the suffix and
    /// one without it map to the same role name.
    /// </summary>
    private const string ROLE_SUFFIX_EXCH = "-exch";
    /// <summary>
    /// Semicolon-separated names that IsProtectedRole treats as reserved, both exactly and as a
    /// prefix followed by '-' or '_'; such roles are never added or removed by the import and do
    /// not count as real roles in UserHasRealData.
    /// </summary>
    private const string PROTECTED_ROLES = "Default;admin;Stammdaten";
    /// <summary>
    /// Model view id of the preview list, evaluating to "ApplicationUser_ListView_ADImportPreview";
    /// it is used both as the id of the cloned model node and as the collection source view id, and
    /// the two must match.
    /// </summary>
    private const string AD_IMPORT_PREVIEW_LISTVIEW_ID = nameof(ApplicationUser) + "_ListView_" + "ADImportPreview";
    /// <summary>
    /// Subfolder created under the configured logging folder to hold one log file per committed
    /// import.
    /// </summary>
    private const string AD_IMPORT_LOG_SUBFOLDER = "ADImport";

    /// <summary>
    /// Single toolbar action whose two items select normal or debug mode; ADToolsAction_Execute
    /// dispatches on the item's Data string.
    /// </summary>
    private readonly SingleChoiceAction ADToolsAction;

    public ADImportController()
    {
        // The action is created with this controller as owner, which registers it with the
        // controller; SelectionDependencyType.Independent keeps it available regardless of how
        // many rows are selected.
        ADToolsAction = new SingleChoiceAction(this, "ADToolsAction", DevExpress.Persistent.Base.PredefinedCategory.Edit)
        {
            Caption = "AD-Import",
            ImageName = "BO_User",
            ToolTip = "Führt einen AD‑Import aus.\r\nNormaler Import oder Debug‑Variante, die zusätzliche technische Informationen anzeigt.",
            ItemType = SingleChoiceActionItemType.ItemIsMode,
            SelectionDependencyType = SelectionDependencyType.Independent
        };

        // The Data values "Import" and "Debug" are the keys ADToolsAction_Execute switches on;
        // renaming them here requires changing the switch cases as well.
        ADToolsAction.Items.Add(new ChoiceActionItem("AD-Import", "Import"));
        ADToolsAction.Items.Add(new ChoiceActionItem("AD-Import (Debug)", "Debug"));

        ADToolsAction.TargetObjectsCriteria = "False";
        // All work happens in the Execute handler, which only prepares ShowViewParameters; the
        // dialogs themselves open after the handler returns.
        ADToolsAction.Execute += ADToolsAction_Execute;
    }

    private void ADToolsAction_Execute(object sender, SingleChoiceActionExecuteEventArgs e)
    {
        // Data is read as a string; an item without string data yields null, matches no case and
        // the action does nothing.
        string selectedMode = e.SelectedChoiceActionItem.Data as string;

        switch (selectedMode)
        {
            case "Import":
                // SingleChoiceActionExecuteEventArgs is passed where SimpleActionExecuteEventArgs
                // is expected, which compiles because it derives from it; the callee writes the
                // dialog to show into e.ShowViewParameters.
                ADImportAction_Execute(sender, e);
                break;
            case "Debug":
                ADImportWithDebugViewAction_Execute(sender, e);
                break;
        }
    }

    // ✅ HAUPT-METHODEN
    private void ADImportWithDebugViewAction_Execute(object sender, SimpleActionExecuteEventArgs e)
    {
        // Debug mode chains three modal dialogs through nested Accepting handlers: credentials,
        // then the analysis view, then the preview. Each dialog is opened by filling the previous
        // handler's ShowViewParameters, so each handler runs only after the operator accepts the
        // dialog before it. The credential object starts from the cache, so values saved by an
        // earlier run appear prefilled.
        IObjectSpace osCred = Application.CreateObjectSpace(typeof(ADCredentialObject));
        ADCredentialObject credObj = CreateOrLoadCredentials(osCred);
        DetailView credView = Application.CreateDetailView(osCred, credObj);
        // Edit mode lets the operator change the prefilled fields before accepting.
        credView.ViewEditMode = ViewEditMode.Edit;

        DialogController credDc = Application.CreateController<DialogController>();
        // SaveOnAccept is off because the credential object is only a form; its values go to the
        // encrypted file, not to the database.
        credDc.SaveOnAccept = false;
        credDc.Accepting += (_, args) =>
        {
            // CurrentObject holds the edited values at the moment of accepting.
            ADCredentialObject cred = (ADCredentialObject)credView.CurrentObject;
            // The connection is opened once and stays open for the nested handlers, which run later
            // and use this root for scanning. It is disposed once the preview is built or the debug
            // dialog is cancelled.
            DirectoryEntry root = TryCreateDirectoryEntryWithFallback(cred);
            {
                SaveCredentialsToCache(cred);
                
                // BuildDebugView performs a full directory scan and formats its results into the
                // text fields of a new ADRoleDebugView created in osDebug.
                IObjectSpace osDebug = Application.CreateObjectSpace(typeof(ADRoleDebugView));
                ADRoleDebugView debug = BuildDebugView(root, cred.GroupName, osDebug);
                DetailView debugView = Application.CreateDetailView(osDebug, debug);
                
                DialogController debugDc = Application.CreateController<DialogController>();
                debugDc.SaveOnAccept = false;
                debugDc.AcceptAction.Caption = "Weiter zur Preview";
                debugDc.CancelAction.Caption = "Abbrechen";

                // ✅ Debug-Fenster bestätigt → Preview bauen
                // Falls ein Fehler auftritt: Dialog bleibt offen, User kann es wieder versuchen
                debugDc.Accepting += (l, debugArgs) =>
                {
                    // A new preview object space per attempt, so a failed attempt can be discarded
                    // completely and the next accept starts clean.
                    IObjectSpace osPreview = Application.CreateObjectSpace(typeof(ApplicationUser));
                    try
                    {
                        // BuildPreview runs its own full scan over the same open root, independent
                        // of the scan done for the debug view, and then maps every valid user into
                        // osPreview.
                        BuildPreview(root, cred.GroupName, osPreview);
                    }
                    catch (Exception ex)
                    {
                        // Disposing discards the partly built preview objects of this attempt;
                        // root stays open so a retry can reuse it.
                        osPreview?.Dispose();
                        ex.ShowWithoutThrowException(Application, "Fehler beim Scannen der Benutzer");
                        return; // ✅ Dialog bleibt offen → erneuter Versuch möglich
                    }
                    // The connection is released only after a successful scan; from here on all
                    // needed values live in osPreview.
                    root.Dispose();

                    ListView previewView = CreateADImportPreviewListView(osPreview);
                    // Cancelling ModelSaving keeps layout changes made in this temporary view from
                    // being written to the application model.
                    previewView.ModelSaving += PreviewView_ModelSaving;

                    DialogController previewDc = Application.CreateController<DialogController>();
                    // SaveOnAccept is off so nothing in osPreview is committed; the preview
                    // objects are a staging copy and the real write happens in
                    // ApplyChangesToRealUsers.
                    previewDc.SaveOnAccept = false;
                    previewDc.AcceptAction.Caption = "Markierte Änderungen übernehmen";
                    previewDc.CancelAction.Caption = "Abbrechen";

                    previewDc.Accepting += (_, previewArgs) =>
                    {
                        // With any rows selected only those are applied; with none selected every
                        // row of the preview list is taken.
                        List<ApplicationUser> selectedUsers = previewView.SelectedObjects.Count > 0
                            ? previewView.SelectedObjects.Cast<ApplicationUser>().ToList()
                            : previewView.CollectionSource.List.Cast<ApplicationUser>().ToList();

                        // Rows flagged HasErrors are reported and later excluded, except rows
                        // marked as deleted from AD, which are still deactivated. The toast names
                        // at most ten users, e.g. 14 errors show ten names followed by "...".
                        List<string> usersWithErrors = selectedUsers
                            .Where(u => u.HasErrors && !u.IsDeletedFromAD)
                            .Select(u => u.UserName)
                            .ToList();

                        if (usersWithErrors.Count > 0)
                        {
                            Application.ShowToastMsg(
                                $"⚠️ {usersWithErrors.Count} User übersprungen (fehlerhafte AD-Daten - kein Title/Location):\n" +
                                string.Join(", ", usersWithErrors.Take(10)) +
                                (usersWithErrors.Count > 10 ? "..." : ""),
                                InformationType.Warning
                            );
                        }

                        // Users flagged as gone from AD need an explicit Yes; any other answer
                        // cancels the accept and leaves the preview open.
                        List<ApplicationUser> deactivatedUsers = selectedUsers
                            .Where(u => u.IsDeletedFromAD)
                            .ToList();

                        if (deactivatedUsers.Count > 0)
                        {
                            // At most twenty names are listed; with 25 users the list ends with
                            // "... und 5 weitere".
                            string userList = string.Join("\n", deactivatedUsers.Take(20).Select(u => $"  • {u.UserName}"));
                            if (deactivatedUsers.Count > 20)
                                userList += $"\n  ... und {deactivatedUsers.Count - 20} weitere";

                            DialogResult result = System.Windows.Forms.MessageBox.Show(
                                $"⚠️ WARNUNG: {deactivatedUsers.Count} Benutzer werden deaktiviert!\n\n" +
                                $"Diese Benutzer existieren nicht mehr im AD:\n{userList}\n\n" +
                                $"Möchten Sie fortfahren?",
                                "Benutzer deaktivieren",
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Warning
                            );

                            if (result != DialogResult.Yes)
                            {
                                previewArgs.Cancel = true;
                                return;
                            }
                        }

                        // Keeps deleted rows plus error-free rows that carry any change: new,
                        // updated, or with roles to add or remove. Rows without any change drop
                        // out here.
                        var filteredUsers = selectedUsers
                            .Where(u => u.IsDeletedFromAD || (!u.HasErrors && (u.IsNewADUser || !string.IsNullOrWhiteSpace(u.NewRoles) || 
                                   !string.IsNullOrWhiteSpace(u.RemovedRoles) || u.IsUpdatedADUser)))
                            .ToList();

                        // Values are copied out of the preview objects first because osPreview is
                        // disposed right after and the apply step works only from these DTOs.
                        var userDtos = CreateUserChangeDtos(filteredUsers);

                        // ✅ Preview OS nach Erstellung der DTOs schließen
                        previewArgs.ShowViewParameters.CreatedView = null;
                        // Disposing the preview object space drops every staged modification,
                        // including those on existing users, without writing them.
                        osPreview.Dispose();
                        
                        // Replays the DTOs in a fresh object space, commits them and writes the
                        // log file.
                        ApplyChangesToRealUsers(userDtos);
                        // Refreshes the controller's own list so it shows the committed changes.
                        View.ObjectSpace.Refresh();
                    };
                    
                    // Cancelling the preview discards its object space and all staged values.
                    previewDc.Cancelling += (_, _) => osPreview.Dispose();

                    // The preview opens as a new modal window once the debug dialog closes, with
                    // previewDc supplying its accept and cancel buttons.
                    debugArgs.ShowViewParameters.CreatedView = previewView;
                    debugArgs.ShowViewParameters.TargetWindow = TargetWindow.NewModalWindow;
                    debugArgs.ShowViewParameters.Controllers.Add(previewDc);

                    // ✅ Debug OS sofort schließen — Preview hat bereits das fertige User-Objekt
                    osDebug.Dispose();
                };
                // Cancelling the debug dialog is the other point where the shared connection is
                // released.
                debugDc.Cancelling += (_, _) => { osDebug.Dispose(); root.Dispose(); };

                // Returning these parameters from the credential dialog's Accepting handler makes
                // the debug dialog open once the credential dialog closes.
                args.ShowViewParameters.CreatedView = debugView;
                args.ShowViewParameters.TargetWindow = TargetWindow.NewModalWindow;
                args.ShowViewParameters.Controllers.Add(debugDc);
            }
        };
        // The credential object space is disposed only on cancel; on accept it stays alive because
        // cred.GroupName is still read by the nested handlers.
        credDc.Cancelling += (_, _) => { osCred.Dispose(); };

        // The action's own result is only the credential dialog; everything else follows from its
        // Accepting handler.
        e.ShowViewParameters.CreatedView = credView;
        e.ShowViewParameters.TargetWindow = TargetWindow.NewModalWindow;
        e.ShowViewParameters.Controllers.Add(credDc);
    }

    private void ADImportAction_Execute(object sender, SimpleActionExecuteEventArgs e)
    {
        // In normal mode complete cached settings that still connect lead straight to the preview
        // without showing a credential dialog.
        IObjectSpace credOS = Application.CreateObjectSpace(typeof(ADCredentialObject));
        ADCredentialObject cred = CreateOrLoadCredentials(credOS);

        if ((cred.Domain.IsEmptyOrWhiteSpace() && !cred.UseCurrentWindowsUser) || cred.GroupName.IsEmptyOrWhiteSpace())
        {
            // The dialog's accept handler re-enters this method after saving new values, so this
            // return ends the first pass.
            ShowAndValidateCredentialDialog(credOS, cred, e, sender);
            return;
        }

        try
        {
            // The returned entry only proves the settings work and is disposed when the block
            // ends; PerformADImportPreview opens its own connection from cred as possibly adjusted
            // by the fallback.
            using (TryCreateDirectoryEntryWithFallback(cred))
            {
                // Saved before the preview is built so adjusted settings persist even if the scan
                // fails.
                SaveCredentialsToCache(cred);
                PerformADImportPreview(cred, e);
                // Disposed only after the preview parameters are set; on failure the catch
                // disposes it instead.
                credOS.Dispose();
            }
        }
        catch (Exception ex)
        {
            // PerformADImportPreview catches its own errors, so this handler is reached mainly by
            // connection or cache-writing failures; it offers the credential dialog again,
            // prefilled with the old values.
            Application.ShowViewStrategy.ShowMessage(
                $"AD-Verbindung mit gespeicherten Zugangsdaten fehlgeschlagen:\n\n{ex.Message}\n\nBitte geben Sie Ihre Zugangsdaten neu ein.",
                InformationType.Warning,
                3000
            );

            // The values are copied into an object owned by a new object space because credOS is
            // disposed below and the dialog needs a living owner for the object it edits.
            IObjectSpace newOS = Application.CreateObjectSpace(typeof(ADCredentialObject));
            ADCredentialObject newCred = newOS.CreateObject<ADCredentialObject>();
            newCred.Domain = cred.Domain;
            newCred.Username = cred.Username;
            newCred.Password = cred.Password;
            newCred.GroupName = cred.GroupName;
            newCred.UseCurrentWindowsUser = cred.UseCurrentWindowsUser;

            ShowAndValidateCredentialDialog(newOS, newCred, e, sender);
            
            credOS.Dispose();
        }
    }

    // ✅ ZENTRALE HILFSMETHODEN (eliminieren Code-Duplizierung)
    private void PerformADImportPreview(ADCredentialObject cred, SimpleActionExecuteEventArgs e)
    {
        // Declared outside the try so the catch can dispose it when the scan or view creation
        // fails.
        IObjectSpace osPreview = null;
        try
        {
            // CreateDirectoryEntry tries no fallbacks; it uses cred as already adjusted by the
            // earlier connection test. The connection is needed only while BuildPreview runs and
            // is closed when this block ends, before the dialog is shown.
            using (DirectoryEntry root = CreateDirectoryEntry(cred))
            {
                osPreview = Application.CreateObjectSpace(typeof(ApplicationUser));
                BuildPreview(root, cred.GroupName, osPreview);

                ListView previewView = CreateADImportPreviewListView(osPreview);
                previewView.ModelSaving += PreviewView_ModelSaving;

                DialogController dcPreview = Application.CreateController<DialogController>();
                dcPreview.SaveOnAccept = false;
                dcPreview.AcceptAction.Caption = "Übernehmen";
                // The tooltip describes the selection rule applied in the Accepting handler below.
                dcPreview.AcceptAction.ToolTip = "Nimmt alle bei der Auswahl von 0 oder 1 Benutzer";
                dcPreview.CancelAction.Caption = "Abbrechen";

                dcPreview.Accepting += (_, acceptArgs) =>
                {
                    // Selection rule for this mode: exactly one selected row counts like no
                    // selection, so zero or one selected row applies every row and only two or
                    // more selected rows restrict the set. A single click in the list therefore
                    // does not limit the import.
                    List<ApplicationUser> selectedUsers = previewView.SelectedObjects.Count == 1 
                        ? previewView.CollectionSource.List.Cast<ApplicationUser>().ToList()
                        : previewView.SelectedObjects.Count > 1
                            ? previewView.SelectedObjects.Cast<ApplicationUser>().ToList()
                            : previewView.CollectionSource.List.Cast<ApplicationUser>().ToList();

                    List<string> usersWithErrors = selectedUsers
                        .Where(u => u.HasErrors && !u.IsDeletedFromAD)
                        .Select(u => u.UserName)
                        .ToList();

                    // toSave uses the same filter as filteredUsers below and only supplies the
                    // count shown in the confirmation box.
                    List<ApplicationUser> toSave = selectedUsers.Where(u =>
                        u.IsDeletedFromAD ||
                        (!u.HasErrors && (u.IsNewADUser || u.NewRoles.IsNotEmptyOrWhiteSpace() ||
                                          u.RemovedRoles.IsNotEmptyOrWhiteSpace() || u.IsUpdatedADUser))
                    ).ToList();

                    int total = toSave.Count;

                    // Answering No cancels the accept and keeps the preview open for another
                    // selection.
                    if (DialogResult.No == System.Windows.Forms.MessageBox.Show($"Möchten Sie wirklich {total} Benutzer übernehmen?", "Übernahme bestätigen", MessageBoxButtons.YesNo, MessageBoxIcon.Question))
                    {
                        acceptArgs.Cancel = true;
                        return;
                    }

                    if (usersWithErrors.Count > 0)
                    {
                        Application.ShowToastMsg(
                            $"⚠️ {usersWithErrors.Count} User übersprungen (fehlerhafte AD-Daten - kein Title/Standort):\n" +
                            string.Join(", ", usersWithErrors.Take(10)) +
                            (usersWithErrors.Count > 10 ? "..." : ""),
                            InformationType.Warning
                        );
                    }

                    // Same deactivation confirmation as in debug mode; it runs after the general
                    // confirmation, so deactivations need two Yes answers.
                    List<ApplicationUser> deactivatedUsers = selectedUsers
                        .Where(u => u.IsDeletedFromAD)
                        .ToList();

                    if (deactivatedUsers.Count > 0)
                    {
                        string userList = string.Join("\n", deactivatedUsers.Take(20).Select(u => $"  • {u.UserName}"));
                        if (deactivatedUsers.Count > 20)
                            userList += $"\n  ... und {deactivatedUsers.Count - 20} weitere";

                        DialogResult result = System.Windows.Forms.MessageBox.Show(
                            $"⚠️ WARNUNG: {deactivatedUsers.Count} Benutzer werden deaktiviert!\n\n" +
                            $"Diese Benutzer existieren nicht mehr im AD:\n{userList}\n\n" +
                            $"Möchten Sie fortfahren?",
                            "Benutzer deaktivieren",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Warning
                        );

                        if (result != DialogResult.Yes)
                        {
                            acceptArgs.Cancel = true;
                            return;
                        }
                    }

                    List<ApplicationUser> filteredUsers = selectedUsers.Where(u =>
                        u.IsDeletedFromAD ||
                        (!u.HasErrors && (u.IsNewADUser || u.NewRoles.IsNotEmptyOrWhiteSpace() ||
                                          u.RemovedRoles.IsNotEmptyOrWhiteSpace() || u.IsUpdatedADUser))
                    ).ToList();

                    // Values are copied out of the preview objects before osPreview is disposed
                    // below, since the apply step works only from these DTOs.
                    var userDtos = CreateUserChangeDtos(filteredUsers);

                    // ✅ Preview OS nach Erstellung der DTOs schließen
                    acceptArgs.ShowViewParameters.CreatedView = null;
                    // Disposing drops all staged preview modifications without writing them; only
                    // the DTOs carry the values onward.
                    osPreview.Dispose();

                    ApplyChangesToRealUsers(userDtos);
                    View.ObjectSpace.Refresh();
                };

                // Cancelling the preview discards its object space and all staged values.
                dcPreview.Cancelling += (_, _) => osPreview.Dispose();

                // Shown as a modal window once the action handler returns; the connection opened
                // above is already closed by then.
                e.ShowViewParameters.CreatedView = previewView;
                e.ShowViewParameters.TargetWindow = TargetWindow.NewModalWindow;
                e.ShowViewParameters.Controllers.Add(dcPreview);
            }
        }
        catch (Exception ex)
        {
            // Covers both connection and scan failures; osPreview is still null when the failure
            // happened before it was created.
            osPreview?.Dispose();
            ex.ShowWithoutThrowException(Application, "Fehler beim AD-Zugriff");
        }
    }

    /// <summary>
    /// Cancels saving the preview view's settings into the application model, so column or layout
    /// changes in the temporary view are not stored.
    /// </summary>
    private void PreviewView_ModelSaving(object sender, CancelEventArgs e)
    {
        e.Cancel = true;
    }

    // ✅ HELPER METHODEN
    private static Dictionary<string, ApplicationUser> LoadUsersByForeignId(IObjectSpace os, IEnumerable<string> foreignIds)
    {
        // Blank ids are dropped and duplicates removed ignoring case, then ids are queried in
        // groups of 1000 so each IN criterion stays bounded; e.g. 2500 ids run three queries of
        // 1000, 1000 and 500. Results are keyed by ForeignID ignoring case, matching how GUID
        // strings are compared elsewhere.
        return foreignIds
            .Where(id => id.IsNotEmptyOrWhiteSpace())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Chunk(1000)
            .Select(chunk => chunk.ToList())
            .SelectMany(ids => os.GetObjects<ApplicationUser>(CriteriaOperator.FromLambda<ApplicationUser>(x => ids.Contains(x.ForeignID))))
            .ToDictionary(u => u.ForeignID, StringComparer.OrdinalIgnoreCase);
    }

    private static ApplicationUser FindUserByForeignId(IObjectSpace os, string foreignId)
    {
        // Returns null when no user carries this ForeignID; callers treat null as not imported yet
        // and fall back to the UserName lookup.
        return os.FindObject<ApplicationUser>(CriteriaOperator.FromLambda<ApplicationUser>(x => x.ForeignID == foreignId));
    }

    private static ApplicationUser FindUserByUserName(IObjectSpace os, string userName)
    {
        // Second lookup when ForeignID finds nothing, so a user that already exists with the same
        // login name is linked instead of duplicated.
        return os.FindObject<ApplicationUser>(CriteriaOperator.FromLambda<ApplicationUser>(x => x.UserName == userName));
    }

    private static IList<ApplicationUser> GetActiveUsersWithForeignId(IObjectSpace os)
    {
        // Active users that were imported before, i.e. have a non-empty ForeignID; BuildPreview
        // checks each of them against the scan. Users without ForeignID are never flagged as
        // deleted.
        return os.GetObjects<ApplicationUser>(CriteriaOperator.FromLambda<ApplicationUser>(x =>
            x.ForeignID != null && x.ForeignID != string.Empty && x.IsActive == true));
    }

    private static DevExpress.Persistent.BaseImpl.PermissionPolicy.PermissionPolicyRole FindRoleByName(IObjectSpace os, string name)
    {
        // Exact name lookup; ApplyChangesToRealUsers uses it for the "Default" role, which is null
        // when no such role exists and is then simply not assigned.
        return os.FindObject<DevExpress.Persistent.BaseImpl.PermissionPolicy.PermissionPolicyRole>(CriteriaOperator.FromLambda<DevExpress.Persistent.BaseImpl.PermissionPolicy.PermissionPolicyRole>(r => r.Name == name));
    }

    // ✅ SIMPLE DTO CREATION (keine komplexen Abhängigkeiten)
    private List<UserChangeDto> CreateUserChangeDtos(List<ApplicationUser> filteredUsers)
    {
        // Turns preview objects into plain value objects that outlive the preview object space and
        // attaches a diff against each user's database state.
        var userDtos = new List<UserChangeDto>();

        // A separate object space is needed because the database values must be read unmodified;
        // osPreview already holds the new AD values on the same users.
        using (IObjectSpace os = Application.CreateObjectSpace(typeof(ApplicationUser)))
        {
            // Lade alle existierenden User mit ihren vorherigen Werten
            var existingUsersDict = LoadUsersByForeignId(os, filteredUsers.Select(u => u.ForeignID));

            // Rows without a ForeignID, or without a database user carrying it, get no existing
            // user and therefore a null OldValuesLog.
            foreach (ApplicationUser? u in filteredUsers)
            {
                // Versuche den existierenden User zu finden
                ApplicationUser existingUser = null;
                if (u.ForeignID.IsNotEmptyOrWhiteSpace() && existingUsersDict.TryGetValue(u.ForeignID, out ApplicationUser? existing))
                {
                    existingUser = existing;
                }

                // Erstelle Log mit vorherigen Werten
                string oldValuesLog = BuildOldValuesLog(u, existingUser);

                // Every field is copied, not only changed ones, because ApplyChangesToRealUsers
                // writes all of them unconditionally. Address fields come from BusinessAddress and
                // are null when the preview user has none.
                var userDto = new UserChangeDto
                {
                    ForeignID = u.ForeignID,
                    UserName = u.UserName,
                    IsNewADUser = u.IsNewADUser,
                    IsUpdatedADUser = u.IsUpdatedADUser,
                    HasErrors = u.HasErrors,
                    IsDeletedFromAD = u.IsDeletedFromAD,
                    NewRoles = u.NewRoles,
                    RemovedRoles = u.RemovedRoles,
                    // ✅ ALLE NEUEN WERTE SICHERN
                    FirstName = u.FirstName,
                    LastName = u.LastName,
                    EmailAddress = u.EmailAddress,
                    Department = u.Department,
                    CompanyName = u.CompanyName,
                    BusinessTelephoneNumber = u.BusinessTelephoneNumber,
                    MobileTelephoneNumber = u.MobileTelephoneNumber,
                    Title = u.Title,
                    OfficeLocation = u.OfficeLocation,
                    City = u.BusinessAddress?.City,
                    Street = u.BusinessAddress?.Street,
                    ZipPostal = u.BusinessAddress?.ZipPostal,
                    // ✅ Speichere den Log der alten Werte für das Protokoll
                    OldValuesLog = oldValuesLog
                };
                userDtos.Add(userDto);
            }
        }
        return userDtos;
    }

    /// <summary>Erstellt einen Log mit den alten Werten, die geändert werden (Diff)</summary>
    private string BuildOldValuesLog(ApplicationUser newUser, ApplicationUser oldUser)
    {
        // Null here means no database record was matched; WriteADImportLog then prints no diff
        // lines for the user.
        if (oldUser is null)
            return null; // Neuer User, keine alten Werte

        var changes = new List<string>();

        // Each field pair goes through CheckAndLogChange in this fixed order, so the log lists
        // changes in the same order.
        CheckAndLogChange(changes, "Vorname", oldUser.FirstName, newUser.FirstName);
        CheckAndLogChange(changes, "Nachname", oldUser.LastName, newUser.LastName);
        CheckAndLogChange(changes, "E-Mail", oldUser.EmailAddress, newUser.EmailAddress);
        CheckAndLogChange(changes, "Abteilung", oldUser.Department, newUser.Department);
        CheckAndLogChange(changes, "Firma", oldUser.CompanyName, newUser.CompanyName);
        CheckAndLogChange(changes, "Telefon", oldUser.BusinessTelephoneNumber, newUser.BusinessTelephoneNumber);
        CheckAndLogChange(changes, "Mobil", oldUser.MobileTelephoneNumber, newUser.MobileTelephoneNumber);
        CheckAndLogChange(changes, "Titel", oldUser.Title, newUser.Title);
        CheckAndLogChange(changes, "Standort", oldUser.OfficeLocation, newUser.OfficeLocation);
        CheckAndLogChange(changes, "Stadt", oldUser.BusinessAddress?.City, newUser.BusinessAddress?.City);
        CheckAndLogChange(changes, "Straße", oldUser.BusinessAddress?.Street, newUser.BusinessAddress?.Street);
        CheckAndLogChange(changes, "PLZ", oldUser.BusinessAddress?.ZipPostal, newUser.BusinessAddress?.ZipPostal);

        // Alte Rollen auch loggen
        string oldRoles = string.Join(", ", oldUser.Roles.Select(r => r.Name).OrderBy(n => n));
        // The previous role list is appended whenever the user had any role, even when no field
        // changed, so existing users with roles always get a non-null log. Names are sorted, e.g.
        // "Default, Sales".
        if (oldRoles.IsNotEmptyOrWhiteSpace())
        {
            changes.Add($"📋 Vorherige Rollen: {oldRoles}");
        }

        // Lines are joined with "\n"; WriteADImportLog splits them again per line.
        return changes.Count > 0 ? string.Join("\n", changes) : null;
    }

    /// <summary>Prüft ob sich ein Feld geändert hat und fügt es zum Log hinzu</summary>
    private void CheckAndLogChange(List<string> changes, string fieldName, string oldValue, string newValue)
    {
        // Exact equality returns first; then values that IsEmptyOrWhiteSpace treats as blank on
        // both sides are also ignored, so null against "" adds no line.
        if (oldValue == newValue)
            return; // Keine Änderung

        if (oldValue.IsEmptyOrWhiteSpace() && newValue.IsEmptyOrWhiteSpace())
            return; // Beide leer, ignorieren

        // Example: old "Lead" and new "Manager" give Titel: "Lead" → "Manager"; a blank old value
        // and new "Sales" for department give Abteilung: (leer) → "Sales".
        if (oldValue.IsEmptyOrWhiteSpace())
            changes.Add($"{fieldName}: (leer) → \"{newValue}\"");
        else if (newValue.IsEmptyOrWhiteSpace())
            changes.Add($"{fieldName}: \"{oldValue}\" → (leer)");
        else
            changes.Add($"{fieldName}: \"{oldValue}\" → \"{newValue}\"");
    }

    /// <summary>Schreibt eine strukturierte Log-Datei über alle Änderungen</summary>
    private string WriteADImportLog(List<UserChangeDto> userDtos, int newUserCount, int updatedCount, int deletedCount, int errorCount)
    {
        // Returns the written path or null; null when no logging folder is configured or any step
        // throws, in which case the exception goes to ex.Save() and the import itself is
        // unaffected.
        try
        {
            // Nutze den zentralen Extension
            string baseLoggingFolder = ElledexTracing.GetLoggingFolder();
            
            if (string.IsNullOrWhiteSpace(baseLoggingFolder))
                return null; // Kein Log gespeichert wenn Folder nicht konfiguriert

            // Erstelle Unterordner für AD-Import Logs
            string logFolder = System.IO.Path.Combine(baseLoggingFolder, AD_IMPORT_LOG_SUBFOLDER);
            // CreateDirectory does nothing when the folder already exists, so calling it on every
            // import is harmless.
            System.IO.Directory.CreateDirectory(logFolder);

            // Second-resolution timestamp in the file name, giving one file per import of the form
            // ADImport_yyyy-MM-dd_HH-mm-ss.log.
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            string logFilePath = System.IO.Path.Combine(logFolder, $"ADImport_{timestamp}.log");

            var logBuilder = new System.Text.StringBuilder();
            logBuilder.AppendLine("═══════════════════════════════════════════════════════════════════");
            logBuilder.AppendLine($"  AD-Import Log - {DateTime.Now:dd.MM.yyyy HH:mm:ss}");
            // The header records both the application login and the Windows login of the operator.
            logBuilder.AppendLine($"  Elledex-Benutzer: {DevExpress.ExpressApp.SecuritySystem.CurrentUserName}");
            logBuilder.AppendLine($"  Windows-Login: {System.Environment.UserDomainName}\\{System.Environment.UserName}");
            logBuilder.AppendLine($"  Computer: {System.Environment.MachineName}");
            logBuilder.AppendLine("═══════════════════════════════════════════════════════════════════");
            logBuilder.AppendLine();
            
            // 📊 Statistik-Block
            logBuilder.AppendLine("📊 ZUSAMMENFASSUNG:");
            // The counts are passed in by the caller, not recomputed here, so the total below is
            // the DTO count and can exceed their sum.
            logBuilder.AppendLine($"  🆕 Neue Benutzer:     {newUserCount}");
            logBuilder.AppendLine($"  ✅ Aktualisiert:      {updatedCount}");
            logBuilder.AppendLine($"  🗑️ Deaktiviert:       {deletedCount}");
            logBuilder.AppendLine($"  ❌ Fehler:            {errorCount}");
            logBuilder.AppendLine($"  📋 Total verarbeitet: {userDtos.Count}");
            logBuilder.AppendLine();
            logBuilder.AppendLine("───────────────────────────────────────────────────────────────────");
            logBuilder.AppendLine();

            // Status precedence: deleted wins over new, new wins over updated; rows with none of
            // these are left out of the detail section but are still included in the total above.
            foreach (var dto in userDtos)
            {
                string status;
                if (dto.IsDeletedFromAD) status = "🗑️ DEAKTIVIERT";
                else if (dto.IsNewADUser) status = "🆕 NEU";
                else if (dto.IsUpdatedADUser || dto.NewRoles.IsNotEmptyOrWhiteSpace() || dto.RemovedRoles.IsNotEmptyOrWhiteSpace()) status = "✅ AKTUALISIERT";
                else continue; // Überspringe nicht geänderte User
                
                logBuilder.AppendLine($"┌─ {status}: {dto.UserName}");
                logBuilder.AppendLine($"│  ForeignID: {dto.ForeignID}");
                
                // Bei deaktivierten Usern: Keine weiteren Details
                if (dto.IsDeletedFromAD)
                {
                    logBuilder.AppendLine($"│  ➜ User wird deaktiviert (nicht mehr im AD)");
                }
                else
                {
                    // Änderungen (Diff)
                    if (dto.OldValuesLog.IsNotEmptyOrWhiteSpace())
                    {
                        // Splits the diff back into lines; both separators are accepted and blank
                        // pieces are skipped.
                        foreach (string change in dto.OldValuesLog.Split(new[] { "\n", "\r\n" }, StringSplitOptions.None))
                        {
                            if (change.IsNotEmptyOrWhiteSpace())
                                logBuilder.AppendLine($"│  {change}");
                        }
                    }
                    
                    // Rollen-Änderungen
                    if (dto.NewRoles.IsNotEmptyOrWhiteSpace())
                        logBuilder.AppendLine($"│  ➕ Rollen hinzugefügt: {dto.NewRoles}");

                    if (dto.RemovedRoles.IsNotEmptyOrWhiteSpace())
                        logBuilder.AppendLine($"│  ➖ Rollen entfernt: {dto.RemovedRoles}");
                }
                
                logBuilder.AppendLine($"└───────────────────────────────────────────────────────────────");
                logBuilder.AppendLine();
            }

            logBuilder.AppendLine("═══════════════════════════════════════════════════════════════════");
            logBuilder.AppendLine($"  Log-Ende: {DateTime.Now:dd.MM.yyyy HH:mm:ss}");
            logBuilder.AppendLine("═══════════════════════════════════════════════════════════════════");

            // UTF-8 keeps the box-drawing and emoji characters used in the layout.
            System.IO.File.WriteAllText(logFilePath, logBuilder.ToString(), System.Text.Encoding.UTF8);
            return logFilePath;
        }
        catch (Exception ex)
        {
            ex.Save();
            return null;
        }
    }
    
    private void ShowAndValidateCredentialDialog(IObjectSpace credViewOS, ADCredentialObject credObj, 
        SimpleActionExecuteEventArgs e, object sender)
    {
        // Shows the credential form and on accept validates and tests it before handing over to
        // the normal import path; a failing test cancels the accept so the form stays open for
        // correction.
        DetailView credView = Application.CreateDetailView(credViewOS, credObj);
        credView.ViewEditMode = ViewEditMode.Edit;
        DialogController dc = Application.CreateController<DialogController>();
        dc.SaveOnAccept = false;

        dc.Accepting += (_, credArgs) =>
        {
            ADCredentialObject cred = (ADCredentialObject)credView.CurrentObject;

            // Same completeness rule as in ADImportAction_Execute; checking it here keeps this
            // dialog open instead of looping back into a new one.
            if ((cred.Domain.IsEmptyOrWhiteSpace() && !cred.UseCurrentWindowsUser) || cred.GroupName.IsEmptyOrWhiteSpace())
            {
                Application.ShowViewStrategy.ShowMessage(
                    "AD-Zugangsdaten oder Root-Gruppe fehlen.\n\nBitte füllen Sie alle erforderlichen Felder aus.",
                    InformationType.Warning,
                    3000
                );
                credArgs.Cancel = true;
                return;
            }

            try
            {
                // Tests the connection, possibly adjusting cred, and saves it;
                // ADImportAction_Execute then reloads these values from the cache, finds them
                // complete and builds the preview.
                using (TryCreateDirectoryEntryWithFallback(cred))
                {
                    SaveCredentialsToCache(cred);
                    // The action's parameters still describe this credential dialog; clearing them
                    // lets ADImportAction_Execute write the preview dialog into e, which is then
                    // copied into credArgs so the preview opens when this dialog closes.
                    e.ShowViewParameters.CreatedView = null;
                    e.ShowViewParameters.Controllers.Clear();
                    ADImportAction_Execute(sender, e);
                    credArgs.ShowViewParameters.CreatedView = e.ShowViewParameters.CreatedView;
                    credArgs.ShowViewParameters.TargetWindow = e.ShowViewParameters.TargetWindow;
                    credArgs.ShowViewParameters.Controllers.AddRange(e.ShowViewParameters.Controllers);
                    // Disposed only on success; on failure the dialog stays open and still needs
                    // its object space.
                    credViewOS.Dispose();
                }
            }
            catch (Exception ex)
            {
                Application.ShowViewStrategy.ShowMessage(
                    $"AD-Verbindung fehlgeschlagen:\n\n{ex.Message}\n\nBitte überprüfen Sie Ihre Zugangsdaten und versuchen Sie es erneut.",
                    InformationType.Error,
                    3000
                );
                credArgs.Cancel = true;
            }
        };

        dc.Cancelling += (_, _) => { credViewOS.Dispose(); };

        e.ShowViewParameters.CreatedView = credView;
        e.ShowViewParameters.TargetWindow = TargetWindow.NewModalWindow;
        e.ShowViewParameters.Controllers.Add(dc);
    }
// ✅ CREDENTIAL CACHE LOGIC
    private string CredentialCachePath
    {
        get
        {
            // Combines the roaming application-data folder of the current Windows user with a
            // fixed subfolder chain and CredentialFile, so each Windows profile has its own cache.
            var folder = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Pelnenix Software", "Elledex.Win", "ADImportcache", CredentialFile
            };
            return System.IO.Path.Combine(folder);
        }
    }

    private ADCredentialObject CreateOrLoadCredentials(IObjectSpace os)
    {
        // Always returns a new unsaved object in os; cached values are copied into it only when
        // the file exists and can be decrypted.
        ADCredentialObject cred = os.CreateObject<ADCredentialObject>();
        string cacheFilePath = CredentialCachePath;
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(cacheFilePath));

        if (System.IO.File.Exists(cacheFilePath))
        {
            try
            {
                byte[] encryptedData = System.IO.File.ReadAllBytes(cacheFilePath);
                // CurrentUser scope means only the same Windows account can decrypt the file; a
                // file it cannot read makes the call throw and the empty catch below leaves the
                // object with its defaults.
                byte[] unprotected = ProtectedData.Unprotect(encryptedData, null, DataProtectionScope.CurrentUser);
                string decrypted = System.Text.Encoding.UTF8.GetString(unprotected);

                // Format is Domain|Username|Password|GroupName|flag, as written by
                // SaveCredentialsToCache; missing trailing parts become "" through
                // ElementAtOrDefault, e.g. a four-part value leaves UseCurrentWindowsUser
                // unchanged.
                string[] parts = decrypted.Split('|');
                cred.Domain = parts.ElementAtOrDefault(0) ?? "";
                cred.Username = parts.ElementAtOrDefault(1) ?? "";
                cred.Password = parts.ElementAtOrDefault(2) ?? "";
                cred.GroupName = parts.ElementAtOrDefault(3) ?? "";
                // bool.TryParse accepts the lowercase "true" or "false" written by the save
                // method.
                if (bool.TryParse(parts.ElementAtOrDefault(4), out var useWin)) cred.UseCurrentWindowsUser = useWin;
            }
            catch { }
        }
        return cred;
    }

    private void SaveCredentialsToCache(ADCredentialObject cred)
    {
        string cacheFilePath = CredentialCachePath;
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(cacheFilePath));

        // Fields are joined with '|' in the order the loader reads them; the flag is written as
        // lowercase text.
        string raw = $"{cred.Domain}|{cred.Username}|{cred.Password}|{cred.GroupName}|{cred.UseCurrentWindowsUser.ToString().ToLower()}";
        // Encrypted with DPAPI for the current Windows user; WriteAllBytes replaces any earlier
        // cache file.
        byte[] encryptedData = ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(raw), null, DataProtectionScope.CurrentUser);
        System.IO.File.WriteAllBytes(cacheFilePath, encryptedData);
    }
    
    // ✅ OPTIMIERTE METHODEN
    private ADScanResult ScanAndProcessUsersFromAD(DirectoryEntry root, string groupName, IObjectSpace os)
    {
        // Works in four steps: loads every group with its member list once, builds a
        // member-to-groups reverse index, resolves the root group(s) and their transitive child
        // groups, then scans all user objects and sorts each into ValidUsers or one of the skip
        // counters. The object space is used only to read existing role names.
        var result = new ADScanResult();

        // ✅ Lade alle Gruppen EINMAL
        result.GroupsByDn = LoadAllGroupsOnce(root);

        // ✅ REVERS-INDEX: member DN → Gruppen-DNs (für schnelle Suche statt contains())
        var memberToGroupsIndex = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        // Inverts GroupsByDn so each member DN maps to the groups listing it directly. Example:
        // groups G1 {U, G2} and G2 {U} give U → [G1, G2] and G2 → [G1]; GetAllGroupsForUserFast
        // uses this instead of searching every member list per user.
        foreach (var (groupDn, memberDns) in result.GroupsByDn)
        {
            foreach (string memberDn in memberDns)
            {
                if (!memberToGroupsIndex.ContainsKey(memberDn))
                    memberToGroupsIndex[memberDn] = new List<string>();
                memberToGroupsIndex[memberDn].Add(groupDn);
            }
        }
        result.MemberToGroupsIndex = memberToGroupsIndex;

        // Root-Gruppen finden
        using (DirectorySearcher gs = new DirectorySearcher(root)
        {
            Filter = groupName.IsEmptyOrWhiteSpace() 
                ? "(objectClass=group)" 
                : (groupName.Contains("=") ? $"(&(objectClass=group)(distinguishedName={EscapeLdapFilterValue(groupName)}))" : $"(&(objectClass=group)(cn={EscapeLdapFilterValue(groupName)}))")
        })
        {
            // A blank group name makes every group in the directory a root. A value containing '='
            // is taken as a distinguished name and added as given without a lookup, so a DN that
            // does not exist yields a root with no members. Otherwise the value is searched as a
            // CN and only the first hit is used.
            if (groupName.IsEmptyOrWhiteSpace())
            {
                using (SearchResultCollection results = gs.FindAll())
                {
                    foreach (SearchResult sr in results)
                    {
                        string rootDn = sr.Properties["distinguishedName"]?[0]?.ToString();
                        if (rootDn.IsNotEmptyOrWhiteSpace())
                            result.RootGroupDns.Add(rootDn);
                    }
                }
            }
            else if (groupName.Contains("="))
            {
                result.RootGroupDns.Add(groupName);
            }
            else
            {
                // FindOne returns null when no group has that CN, which leaves RootGroupDns empty
                // so every user later counts as not in root.
                SearchResult sr = gs.FindOne();
                if (sr != null)
                {
                    string rootDn = sr.Properties["distinguishedName"]?[0]?.ToString();
                    if (rootDn.IsNotEmptyOrWhiteSpace())
                        result.RootGroupDns.Add(rootDn);
                }
            }
        }

        // Fills AllChildGroupDns with groups nested below the roots at any depth; the roots
        // themselves are not added.
        BuildTransitiveChildGroups(result.RootGroupDns, result.GroupsByDn, result.AllChildGroupDns);

        // ✅ Prüfe welche Gruppen-Typen in diesem Root vorhanden sind
        // Basierend auf allen Gruppen die Members haben (relevant für diesen Import)
        foreach (string groupDn in result.GroupsByDn.Keys)
        {
            // The title and location flags are derived from every loaded group that has members,
            // not only from groups under the roots; once set, ProcessUserGroupsAndRoles marks
            // users lacking such a group as erroneous.
            if (result.GroupsByDn[groupDn].Count > 0) // Nur Gruppen mit Members sind relevant
            {
                string cn = ExtractCnFromDn(groupDn);
                if (cn.IsNotEmptyOrWhiteSpace())
                {
                    if (cn.StartsWith(GROUP_Title, StringComparison.OrdinalIgnoreCase))
                        result.HasGroupTitleType = true;

                    if (cn.StartsWith(GROUP_Location, StringComparison.OrdinalIgnoreCase))
                        result.HasGroupLocationType = true;
                }
            }
        }

        // Role names are collected ignoring case so group-derived names match regardless of letter
        // case.
        result.ExistingRoles = os.GetObjects<DevExpress.Persistent.BaseImpl.PermissionPolicy.PermissionPolicyRole>()
            .Where(r => r.Name.IsNotEmptyOrWhiteSpace())
            .Select(r => r.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Alle User mit memberOf holen von allen Gruppen holen
        using (DirectorySearcher ds = new DirectorySearcher(root)
        {
            Filter = "(objectClass=user)",
            PropertiesToLoad = { "distinguishedName", "objectGUID", "sAMAccountName", "displayName", "memberOf",
                "givenName", "sn", "mail", "department", "company", "telephoneNumber", "mobile", "l",
                "streetAddress", "postalCode", "userAccountControl" },
            SizeLimit = 0,
            PageSize = 1000
        })
        {
            // PageSize 1000 makes the searcher page through the results, so more users than one
            // page are returned. Only the attributes listed in PropertiesToLoad are present in
            // each SearchResult, so a new field read in SetUserPropertiesFromAD needs its
            // attribute added to that list.
            using (SearchResultCollection users = ds.FindAll())
            {
                foreach (SearchResult sr in users)
                {
                    // Counted before any check, so TotalScanned equals the skip counters plus
                    // ValidUsers plus users whose processing threw.
                    result.TotalScanned++;
                    try
                    {
                        string userDn = sr.Properties["distinguishedName"]?[0]?.ToString();
                        if (userDn.IsEmptyOrWhiteSpace())
                        {
                            result.SkippedWithoutDN++;
                            continue;
                        }

                        string sam = GetPropFromSearchResult(sr, "sAMAccountName");
                        string dn = GetPropFromSearchResult(sr, "displayName");
                        // sAMAccountName is preferred as login name and displayName is the
                        // fallback; a user with neither gets an empty name.
                        string userName = sam.IsNotEmptyOrWhiteSpace() ? sam : dn;

                        var allGroups = GetAllGroupsForUserFast(sr, result.GroupsByDn, result.MemberToGroupsIndex);
                        // The raw memberOf count is kept only for debug output, to compare it with
                        // the number of resolved groups.
                        int memberOfCount = sr.Properties.Contains("memberOf")
                            ? sr.Properties["memberOf"].Count
                            : 0;

                        // Users with no resolved group at all are skipped; the loops below only
                        // build the explanation text shown in the debug view.
                        if (allGroups.Count == 0)
                        {
                            result.SkippedWithoutGroups++;

                            // ✅ Debug-Info: Prüfe ob User in relevanten Gruppen ist
                            bool foundInRelevantGroup = false;
                            var foundGroups = new List<string>();

                            // Prüfe in Root-Gruppen
                            foreach (string rootGroupDn in result.RootGroupDns)
                            {
                                if (result.GroupsByDn.ContainsKey(rootGroupDn))
                                {
                                    if (result.GroupsByDn[rootGroupDn].Any(m => m.Equals(userDn, StringComparison.OrdinalIgnoreCase)))
                                    {
                                        foundInRelevantGroup = true;
                                        foundGroups.Add($"Root: {ExtractCnFromDn(rootGroupDn)}");
                                    }
                                }
                            }

                            // Prüfe in Child-Gruppen
                            foreach (string childGroupDn in result.AllChildGroupDns)
                            {
                                if (result.GroupsByDn.ContainsKey(childGroupDn))
                                {
                                    if (result.GroupsByDn[childGroupDn].Any(m => m.Equals(userDn, StringComparison.OrdinalIgnoreCase)))
                                    {
                                        foundInRelevantGroup = true;
                                        foundGroups.Add($"Child: {ExtractCnFromDn(childGroupDn)}");
                                    }
                                }
                            }

                            // The first text covers a user listed as member of a root or child
                            // group although resolution returned nothing; the second names up to
                            // three other groups that list the user, or states that none do.
                            if (foundInRelevantGroup)
                            {
                                result.SkippedDetails.Add($"{userName} (⚠️ ALS MEMBER GEFUNDEN, ABER memberOf=0! → AD-Replikation läuft. Gefunden in: {string.Join(", ", foundGroups)})");
                            }
                            else
                            {
                                // Zeige bis zu 3 Gruppen, in denen der User als Member gefunden wurde
                                var allFoundGroups = result.GroupsByDn
                                    .Where(kvp => kvp.Value.Any(m => m.Equals(userDn, StringComparison.OrdinalIgnoreCase)))
                                    .Select(kvp => ExtractCnFromDn(kvp.Key))
                                    .Take(3)
                                    .ToList();

                                string foundInfo = allFoundGroups.Count > 0 
                                    ? $"ABER in {allFoundGroups.Count} anderen Gruppen: {string.Join(", ", allFoundGroups)}" 
                                    : "Nicht in irgendeiner Gruppe!";

                                result.SkippedDetails.Add($"{userName} (❌ KEINE GRUPPEN! memberOf={memberOfCount}, {foundInfo})");
                            }
                            continue;
                        }

                        // Relevant means at least one resolved group is a root or a transitive
                        // child of a root.
                        bool isInRelevantGroup = allGroups.Any(g => result.RootGroupDns.Contains(g) || result.AllChildGroupDns.Contains(g));
                        if (!isInRelevantGroup)
                        {
                            result.SkippedNotInRoot++;
                            // ✅ Debug: Zeige WELCHE Gruppen der User hat (für besseres Debugging)
                            var groupInfo = allGroups.Take(3).Select(g => ExtractCnFromDn(g) ?? g.Substring(0, Math.Min(30, g.Length))).ToList();
                            result.SkippedDetails.Add($"{userName} (nicht in Root, hat {allGroups.Count} Gruppe(n): {string.Join(", ", groupInfo)})");
                            continue;
                        }

                        // The disabled check comes after the group checks, so a disabled user
                        // outside the root is counted as not in root, not as inactive.
                        if (!IsActiveFromSearchResult(sr))
                        {
                            result.SkippedInactive++;
                            result.SkippedDetails.Add($"{userName} (deaktiviert)");
                            continue;
                        }

                        string userGuid = null;
                        if (sr.Properties.Contains("objectGUID") && sr.Properties["objectGUID"].Count > 0)
                        {
                            // objectGUID arrives as 16 raw bytes; new Guid(byte[]) turns them into
                            // a Guid whose ToString gives the hyphenated lowercase form stored as
                            // ForeignID.
                            userGuid = new Guid((byte[])sr.Properties["objectGUID"][0]).ToString();
                        }

                        if (string.IsNullOrWhiteSpace(userGuid))
                        {
                            result.SkippedWithoutGuid++;
                            result.SkippedDetails.Add($"{userName} (keine GUID)");
                            continue;
                        }

                        // The SearchResult is kept so ProcessSingleUser and
                        // SetUserPropertiesFromAD can read attributes without another directory
                        // call.
                        var userProcessInfo = new UserProcessInfo
                        {
                            UserResult = sr,
                            UserName = userName,
                            ForeignId = userGuid,
                            AllGroups = allGroups,
                            MemberOfCount = memberOfCount
                        };

                        result.ValidUsers.Add(userProcessInfo);
                    }
                    catch (Exception ex)
                    {
                        // A failing user is passed to ex.Save(), listed in SkippedDetails and
                        // skipped; the scan continues with the next one.
                        ex.Save();
                        result.SkippedDetails.Add($"Fehler: {ex.Message}");
                    }
                }
            }
        }

        return result;
    }

    private ApplicationUser ProcessSingleUser(UserProcessInfo userInfo, IObjectSpace os, ADScanResult scanResult)
    {
        // ✅ User holen oder erstellen
        ApplicationUser u = FindUserByForeignId(os, userInfo.ForeignId);
        // Resolves the AD user to an ApplicationUser in the preview object space: by ForeignID
        // first, then by UserName, otherwise by creating one. isNew decides later whether field,
        // title, location and role differences count as updates.
        bool isNew = false;

        if (u is null)
        {
            // ⚠️ PROBLEM: Suche nach gelöschtem User mit gleichem UserName
            // UserName hat UNIQUE Constraint, also auch für gelöschte User die Namen sperren!
            ApplicationUser existingByUserName = FindUserByUserName(os, userInfo.UserName);
            
            // A user matched by name takes over the AD ForeignID below; UserHasRealData decides
            // whether it is reported as updated or, when it holds no real data, as new.
            if (existingByUserName is not null)
            {
                // User existiert unter anderem/gelöschtem Namen → nutzen
                u = existingByUserName;
                
                // ✅ KRITISCH: Prüfe ECHTE Felder (nicht [Custom]-Felder!)
                // Ist die User wirklich leer und wurde gerade von IdentityBuilder oder vorherigem Preview erstellt?
                bool hasRealData = UserHasRealData(existingByUserName);
                
                if (hasRealData)
                {
                    // User hat echte Daten von Elledex oder AD-Import → Update
                    u.IsUpdatedADUser = true;
                }
                else
                {
                    // User ist LEER (wurde gerade von IdentityBuilder oder vorherigem Preview erstellt) → IsNew!
                    u.IsNewADUser = true;
                    isNew = true;
                }
                
                // ForeignID anpassen falls nötig
                u.ForeignID = userInfo.ForeignId;
            }
            else
            {
                // ⚠️ NOCHMAL prüfen mit separatem ObjectSpace (verhindert Concurrent Access)
                // Weil FindUserByForeignId kann gecacht haben und der User wurde zwischenzeitlich erstellt
                using (IObjectSpace checkOS = Application.CreateObjectSpace(typeof(ApplicationUser)))
                {
                    // The lookup in checkOS is independent of objects already loaded in os, so it
                    // sees a record committed since os was created.
                    ApplicationUser doubleCheck = FindUserByForeignId(checkOS, userInfo.ForeignId);
                    if (doubleCheck is not null)
                    {
                        // ✅ User wurde inzwischen erstellt → in Haupt-OS reloaden
                        if (doubleCheck.UserName != userInfo.UserName)
                        {
                            doubleCheck.UserName = userInfo.UserName;
                            checkOS.CommitChanges();
                        }
                        u = os.GetObject<ApplicationUser>(doubleCheck);
                    }
                    else
                    {
                        // ✅ Neuer User → erstellen
                        doubleCheck = checkOS.CreateObject<ApplicationUser>();
                        // Unlike the rest of the preview, this creates and commits a bare user
                        // record with only ForeignID and UserName before the operator accepts;
                        // cancelling the preview does not remove it, and a later preview or the
                        // apply step finds it by ForeignID.
                        doubleCheck.ForeignID = userInfo.ForeignId;
                        doubleCheck.UserName = userInfo.UserName;
                        checkOS.CommitChanges();
                        u = os.GetObject<ApplicationUser>(doubleCheck);
                    }
                }
                // The assignments from here on happen only in os and are not committed by this
                // method.
                u.BusinessAddress = os.CreateObject<Elledex.Module.BusinessObjects.Address>();
                u.IsNewADUser = true;
                isNew = true;
                u.UserName = userInfo.UserName;
                u.IsActive = true;
            }
        }

        // ✅ Fallback: UserName ist leer aber wir haben einen von AD!
        if (u.UserName.IsEmptyOrWhiteSpace() && userInfo.UserName.IsNotEmptyOrWhiteSpace())
        {
            // Covers a record found without a login name, e.g. one matched by ForeignID whose
            // UserName was never set; it is then treated as new.
            u.UserName = userInfo.UserName;
            u.IsNewADUser = true;
            u.IsActive = true;
            isNew = true;
        }

        // Guarantees a BusinessAddress on every path, since SetUserPropertiesFromAD, the DTO copy
        // and the change check read its fields.
        if (u.BusinessAddress is null)
        {
            u.BusinessAddress = os.CreateObject<Elledex.Module.BusinessObjects.Address>();
        }

        // ✅ User-Properties setzen NACHDEM UserName final ist
        // Hinweis: IsUpdatedADUser wird bereits gesetzt wenn User in der DB mit gleichem UserName existiert
        if (!isNew)
        {
            // ✅ Prüfe ob sich etwas an den AD-Daten geändert hat (nutzt SearchResult direkt - KEIN extra AD-Call!)
            if (SomethingChangedFromSearchResult(u, userInfo.UserResult))
            {
                u.IsUpdatedADUser = true;
            }
        }
        // Compare before overwrite: SomethingChangedFromSearchResult must run before this call,
        // otherwise the fields already equal the AD values and no update would be detected.
        SetUserPropertiesFromAD(u, userInfo.UserResult, os);

        // ✅ VPN und andere technische Root-Gruppen herausfiltern
        var relevantGroups = new HashSet<string>(userInfo.AllGroups, StringComparer.OrdinalIgnoreCase);
        // Root groups are removed so membership in the root itself never becomes a role, title or
        // location; only groups below it count.
        foreach (string rootGroupDn in scanResult.RootGroupDns)
        {
            relevantGroups.Remove(rootGroupDn);
        }
        ProcessUserGroupsAndRoles(u, relevantGroups, scanResult.ExistingRoles, isNew, scanResult);
        return u;
    }

    private void ProcessUserGroupsAndRoles(ApplicationUser user, HashSet<string> relevantGroups, HashSet<string> existingRoles, bool isNew, ADScanResult scanResult)
    {
        // ✅ Marker-basierte Lösung: Flags für Title und Location
        bool titleSet = false; // Hat Gruppe mit org_ID_Title- gesetzt?
        // Each relevant group falls into exactly one bucket by CN: title prefix, location prefix,
        // or role. Example: org_ID_Title-Lead, org_ID_Location-North, org_ID_Location-South and
        // org_ID_Sales-exch yield Title "Lead", OfficeLocation "North; South" and the role
        // candidate "Sales".
        var foundLocations = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // Gesammelte Locations
        var roleSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // ✅ Ordinal für Eindeutigkeit (ein Eintrag pro Name)

        // Iteration is over a HashSet, so with two title groups which one is kept depends on set
        // order; either way HasErrors is set.
        foreach (string gDn in relevantGroups)
        {
            try
            {
                string cn = ExtractCnFromDn(gDn);
                // DNs without a CN part are skipped entirely.
                if (cn.IsEmptyOrWhiteSpace()) continue;

                // ✅ "org_ID_Title-" Gruppen → Title setzen + Flag
                if (cn.StartsWith(GROUP_Title, StringComparison.OrdinalIgnoreCase))
                {
                    // The text after the prefix, trimmed; a CN consisting only of the prefix gives
                    // an empty title and marks the user erroneous.
                    string title = cn.Substring(GROUP_Title.Length).Trim();
                    if (title.IsNotEmptyOrWhiteSpace())
                    {
                        // ⚠️ Prüfe ob Title bereits gesetzt wurde → zweiter "org_ID_Title-" → HasErrors!
                        if (titleSet)
                        {
                            user.HasErrors = true; // ❌ MEHRERE "org_ID_Title-" Gruppen bei einem User → Fehler!
                        }
                        else
                        {
                            string oldTitle = user.Title ?? "";
                            user.Title = title;
                            titleSet = true;

                            // Änderung tracken (aber nur bei Updates, nicht bei neuen Usern)
                            if (!isNew && oldTitle != title)
                            {
                                // oldTitle was normalised from null to "", so an existing user
                                // without a title who now gets one counts as updated.
                                user.IsUpdatedADUser = true;
                            }
                        }
                    }
                    else
                    {
                        user.HasErrors = true; // ❌ Leerer Title
                    }
                    continue;
                }

                // ✅ "org_ID_Location-" Gruppen → Location sammeln
                if (cn.StartsWith(GROUP_Location, StringComparison.OrdinalIgnoreCase))
                {
                    string location = cn.Substring(GROUP_Location.Length).Trim();
                    // Names differing only in case collapse into one entry because foundLocations
                    // ignores case.
                    if (location.IsNotEmptyOrWhiteSpace() && !foundLocations.Contains(location))
                    {
                        foundLocations.Add(location);
                    }
                    continue;
                }

                // Rollen-Sammlung (mit Groß-/Kleinschreibung-Indifferenz)
                string roleName = ConvertGroupNameToRoleName(cn);
                // Every other group name becomes a role candidate; whether it is used is decided
                // below against the existing roles.
                if (roleName.IsNotEmptyOrWhiteSpace())
                {
                    roleSet.Add(roleName);
                }
            }
            catch (Exception ex) { ex.Save(); }
        }

        // ✅ OfficeLocation: Immer überschreiben (auch setzen falls leer, auch null bei fehlender Gruppe)
        string newLocation = foundLocations.Count > 0
            ? string.Join("; ", foundLocations.OrderBy(l => l, StringComparer.OrdinalIgnoreCase))
            : null;

        // Sorting makes the joined string stable: {south, North} always gives "North; south", so a
        // mere reordering in AD does not register as a change.
        string oldLocation = user.OfficeLocation;
        bool hasLocationGroup = foundLocations.Count > 0;

        // Setze Location NUR wenn eine org_ID_Location- Gruppe gefunden wurde
        if (hasLocationGroup)
        {
            user.OfficeLocation = newLocation;

            // Änderung tracken (aber nur bei Updates, nicht bei neuen Usern)
            if (!isNew && oldLocation != newLocation)
            {
                user.IsUpdatedADUser = true;
            }
        }

        // ✅ Title: Wenn keine Title-Gruppe gefunden wurde aber Title vorhanden ist → leeren und Update
        if (!titleSet && !isNew && user.Title.IsNotEmptyOrWhiteSpace())
        {
            // A previously stored title is cleared when the user no longer has any title group.
            user.Title = null;
            user.IsUpdatedADUser = true;
        }

        // Title: Wenn Title-Gruppe-Typen in diesem Root existieren aber diese User keine hat → HasErrors!
        if (!titleSet && scanResult.HasGroupTitleType)
        {
            user.HasErrors = true; // ❌ Root hat org_ID_Title- Gruppen, User hat keine!
        }

        // Locations: Location leeren wenn Update ohne Location-Gruppe
        if (!hasLocationGroup && !isNew && user.OfficeLocation.IsNotEmptyOrWhiteSpace())
        {
            // OfficeLocation is cleared the same way when no location group remains.
            user.OfficeLocation = null;
            user.IsUpdatedADUser = true;
        }

        // ✅ Location: Wenn Location-Gruppe-Typen in diesem Root existieren aber diese User keine hat → HasErrors!
        if (!hasLocationGroup && scanResult.HasGroupLocationType)
        {
            user.HasErrors = true; // ❌ Root hat org_ID_Location- Gruppen, User hat keine!
        }

        // Rollen synchronisieren
        HashSet<string> existingUserRoles = new HashSet<string>(
            user.Roles.Where(r => !IsProtectedRole(r.Name)).Select(r => r.Name),
            StringComparer.OrdinalIgnoreCase
        );

        // Group names without a matching role in the database are dropped here. They show up only
        // in the debug view's "Nicht in Elledex" list.
        HashSet<string> sourceRoleSet = new HashSet<string>(
            roleSet.Where(r => existingRoles.Contains(r) && !IsProtectedRole(r)),
            StringComparer.OrdinalIgnoreCase
        );

        // Both sides exclude protected roles, so Default, admin, Stammdaten and their '-' or '_'
        // variants are never added or removed here. Example: user has {Default, Sales, Support},
        // AD gives {Sales, Finance} and Finance exists: add Finance, remove Support, Default
        // untouched.
        List<string> rolesToAdd = sourceRoleSet.Except(existingUserRoles, StringComparer.OrdinalIgnoreCase).ToList();
        List<string> rolesToRemove = existingUserRoles.Except(sourceRoleSet, StringComparer.OrdinalIgnoreCase).ToList();

        // Stored as ", "-joined text that ParseRoleList splits again; an empty list gives "",
        // which the accept filters treat as no change.
        user.NewRoles = string.Join(", ", rolesToAdd);
        user.RemovedRoles = string.Join(", ", rolesToRemove);

        // IsUpdatedADUser setzen bei Rollenänderungen
        if (!isNew)
        {
            if (rolesToAdd.Count > 0 || rolesToRemove.Count > 0)
            {
                user.IsUpdatedADUser = true;
            }
        }
    }

    /// <summary>
    /// Copies the scanned attributes onto the user; every field is overwritten and absent
    /// attributes become "", so a value removed in AD is cleared here too. Title and OfficeLocation
    /// are not set here; ProcessUserGroupsAndRoles derives them from group names.
    /// </summary>
    private void SetUserPropertiesFromAD(ApplicationUser user, SearchResult sr, IObjectSpace os)
    {
        // ✅ Nutzt SearchResult Properties (KEIN extra AD-Call mehr!)
        // SearchResult enthält alle Properties die beim FindAll() geladen wurden
        user.FirstName = GetPropFromSearchResult(sr, "givenName");
        user.LastName = GetPropFromSearchResult(sr, "sn");
        user.EmailAddress = GetPropFromSearchResult(sr, "mail");
        user.Department = GetPropFromSearchResult(sr, "department");
        user.CompanyName = GetPropFromSearchResult(sr, "company");
        user.BusinessTelephoneNumber = GetPropFromSearchResult(sr, "telephoneNumber");
        user.MobileTelephoneNumber = GetPropFromSearchResult(sr, "mobile");

        // ✅ Adresse: BusinessAddress anlegen falls nicht vorhanden
        if (user.BusinessAddress is null)
        {
            user.BusinessAddress = os.CreateObject<Elledex.Module.BusinessObjects.Address>();
        }

        // The AD attribute l holds the city; streetAddress and postalCode fill the other two
        // address fields.
        user.BusinessAddress.City = GetPropFromSearchResult(sr, "l");
        user.BusinessAddress.Street = GetPropFromSearchResult(sr, "streetAddress");
        user.BusinessAddress.ZipPostal = GetPropFromSearchResult(sr, "postalCode");
    }

    private ListView CreateADImportPreviewListView(IObjectSpace os)
    {
        // Builds the read-only preview list from a model node cloned from the default
        // ApplicationUser list view. The clone is made once under AD_IMPORT_PREVIEW_LISTVIEW_ID
        // and found again by id on later calls, so its columns follow the default view as it was
        // at first use.
        string defaultListViewId = Application.GetListViewId(typeof(ApplicationUser));
        ModelNode cloned = Application.Model.Views
            .FirstOrDefault(x => x.Id == AD_IMPORT_PREVIEW_LISTVIEW_ID) as ModelNode;
        // The first call finds no node and clones; if the default node is missing too, cloned
        // stays null and the fallback at the end is used.
        if (cloned is null)
        {
            ModelNode listModelNode = Application.Model.Views.FirstOrDefault(x => x.Id == defaultListViewId) as ModelNode;
            cloned = listModelNode?.Clone(AD_IMPORT_PREVIEW_LISTVIEW_ID);
        }

        if (cloned is IModelListView lvModel)
        {
            // AllowEdit false keeps preview rows from being edited in the grid; values and flags
            // come only from the scan.
            lvModel.AllowEdit = false;
            // ✅ WICHTIG: Verwende eine eigene CollectionSource mit AD_IMPORT_PREVIEW_LISTVIEW_ID als ViewID
            // Sonst findet Application.CreateListView das Model nicht anhand der übergebenen ViewID
            CollectionSourceBase previewCollectionSource = Application.CreateCollectionSource(os, typeof(ApplicationUser), AD_IMPORT_PREVIEW_LISTVIEW_ID);
            return Application.CreateListView(lvModel, previewCollectionSource, false);
        }

        // Fallback when no model node could be cloned: a standard list view over the same object
        // space, with AllowEdit left as configured.
        return Application.CreateListView(os, typeof(ApplicationUser), false);
    }

    /// <summary>Baut die Preview: verarbeitet alle erkannten AD-User und markiert nicht mehr im AD vorhandene User</summary>
    private void BuildPreview(DirectoryEntry root, string groupName, IObjectSpace osPreview)
    {
        // The scan reads existing role names through osPreview; each valid user is then mapped
        // into osPreview by ProcessSingleUser.
        ADScanResult scanResult = ScanAndProcessUsersFromAD(root, groupName, osPreview);
        // ForeignIds of every valid user, including any whose processing fails below, so such a
        // failure never marks the user as deleted.
        var adForeignIds = new HashSet<string>(scanResult.ValidUsers.Select(u => u.ForeignId), StringComparer.OrdinalIgnoreCase);

        foreach (UserProcessInfo userInfo in scanResult.ValidUsers)
        {
            try
            {
                // The return value is not needed because the user object is modified inside
                // osPreview, which backs the preview list.
                ProcessSingleUser(userInfo, osPreview, scanResult);
            }
            catch (Exception ex)
            {
                ex.Save();
            }
        }

        // ✅ Aktive User, die nicht mehr im AD sind → als gelöscht markieren
        using (IObjectSpace os = Application.CreateObjectSpace(typeof(ApplicationUser)))
        {
            // Active users are read in a separate object space and then fetched into osPreview, so
            // the deleted flag lands on the preview copy. A user disabled in AD, outside the root
            // or without groups is missing from the scan and is flagged here too.
            foreach (ApplicationUser activeUser in GetActiveUsersWithForeignId(os))
            {
                if (!adForeignIds.Contains(activeUser.ForeignID))
                {
                    ApplicationUser previewUser = osPreview.GetObject<ApplicationUser>(activeUser);
                    if (previewUser is not null)
                    {
                        previewUser.IsDeletedFromAD = true;
                    }
                }
            }
        }
    }

    // ✅ SCAN RESULT STRUKTUR
    private class ADScanResult
    {
        /// <summary>
        /// Every group DN in the directory mapped to the DNs in its member attribute; keys ignore
        /// case.
        /// </summary>
        public Dictionary<string, List<string>> GroupsByDn { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, List<string>> MemberToGroupsIndex { get; set; } = new(StringComparer.OrdinalIgnoreCase); // Reverse Index: member DN → group DNs
        /// <summary>
        /// DNs the import is limited to; they are removed from each user's groups before role
        /// mapping.
        /// </summary>
        public HashSet<string> RootGroupDns { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Groups nested below a root at any depth, excluding the roots themselves.
        /// </summary>
        public HashSet<string> AllChildGroupDns { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Role names present in the database, ignoring case; group-derived names outside this set
        /// are never assigned.
        /// </summary>
        public HashSet<string> ExistingRoles { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Users that passed every check, in scan order.
        /// </summary>
        public List<UserProcessInfo> ValidUsers { get; set; } = new();
        /// <summary>
        /// One readable line per skipped or failed user, shown in the debug view.
        /// </summary>
        public List<string> SkippedDetails { get; set; } = new();
        public bool HasGroupTitleType { get; set; } = false; // Hat dieser Root org_ID_Title- Gruppen?
        public bool HasGroupLocationType { get; set; } = false; // Hat dieser Root org_ID_Location- Gruppen?

        // Statistiken
        public int TotalScanned { get; set; }
        /// <summary>
        /// Skip counters; each user increments at most one of them, at the first check it fails.
        /// </summary>
        public int SkippedWithoutDN { get; set; }
        public int SkippedWithoutGroups { get; set; }
        public int SkippedNotInRoot { get; set; }
        public int SkippedInactive { get; set; }
        public int SkippedWithoutGuid { get; set; }
    }

    private class UserProcessInfo
    {
        /// <summary>
        /// Raw search result, kept so attributes can be read later without another directory call.
        /// </summary>
        public SearchResult UserResult { get; set; }
        public string UserName { get; set; }
        public string ForeignId { get; set; }
        /// <summary>
        /// Direct and nested group DNs from GetAllGroupsForUserFast, roots included.
        /// </summary>
        public HashSet<string> AllGroups { get; set; }
        /// <summary>
        /// Size of the memberOf attribute, for comparison with AllGroups.Count in the debug view.
        /// </summary>
        public int MemberOfCount { get; set; }
    }

    /// <summary>
    /// Detached copy of one preview row: flags, role diff and all imported values, still readable
    /// after the preview object space is disposed. ApplyChangesToRealUsers looks users up by
    /// ForeignID and falls back to UserName.
    /// </summary>
    private class UserChangeDto
    {
        public string ForeignID { get; set; }
        public string UserName { get; set; }
        public bool IsNewADUser { get; set; }
        public bool IsUpdatedADUser { get; set; }
        public bool HasErrors { get; set; }
        public bool IsDeletedFromAD { get; set; }
        /// <summary>
        /// Comma-separated role names as produced by ProcessUserGroupsAndRoles and split again by
        /// ParseRoleList.
        /// </summary>
        public string NewRoles { get; set; }
        public string RemovedRoles { get; set; }
        // ✅ Alle User-Eigenschaften die importiert werden
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string EmailAddress { get; set; }
        public string Department { get; set; }
        public string CompanyName { get; set; }
        public string BusinessTelephoneNumber { get; set; }
        public string MobileTelephoneNumber { get; set; }
        public string Title { get; set; }
        public string OfficeLocation { get; set; }
        public string City { get; set; }
        public string Street { get; set; }
        public string ZipPostal { get; set; }
        
        // ✅ Log der vorherigen Werte (Diff) für das Änderungsprotokoll
        public string OldValuesLog { get; set; }
    }

    // ✅ NEUE DEBUG-VIEW METHODEN
    /// <summary>
    /// Building Debug-View showing all AD groups found and their processing status
    /// </summary>
    private ADRoleDebugView BuildDebugView(DirectoryEntry root, string groupName, IObjectSpace osDebug)
    {
        // Produces only text: every result field of the debug object is a formatted summary of one
        // scan, and no user is changed here.
        ADRoleDebugView debug = osDebug.CreateObject<ADRoleDebugView>();

        // ScanAD verwendet die gleichen Filterregeln - wiederverwenden!
        ADScanResult scanResult = ScanAndProcessUsersFromAD(root, groupName, ObjectSpace);

        // Root-Gruppen Info
        int rootMemberCount = 0;
        int childMemberCount = 0;
        List<string> rootGroupList = new List<string>();

        foreach (string rootDn in scanResult.RootGroupDns)
        {
            // A root missing from GroupsByDn, such as a DN entered directly that does not exist,
            // shows 0 members.
            int memberCount = scanResult.GroupsByDn.ContainsKey(rootDn) ? scanResult.GroupsByDn[rootDn].Count : 0;
            rootMemberCount += memberCount;
            rootGroupList.Add($"{ExtractCnFromDn(rootDn)} ({rootDn})\n  Members: {memberCount}");
        }

        // Member counts include nested groups and users alike, and a user in several child groups
        // is counted once per group.
        foreach (string childDn in scanResult.AllChildGroupDns)
        {
            if (scanResult.GroupsByDn.ContainsKey(childDn))
                childMemberCount += scanResult.GroupsByDn[childDn].Count;
        }

        debug.RootGruppeInfo =
            $"🔍 Gesucht: '{groupName}'\n" +
            $"✅ Gefunden: {scanResult.RootGroupDns.Count} Root-Gruppe(n)\n" +
            $"🌳 Child-Gruppen (transitiv): {scanResult.AllChildGroupDns.Count}\n" +
            $"👥 Members in Root: {rootMemberCount}\n" +
            $"👥 Members in Children: {childMemberCount}\n\n" +
            string.Join("\n\n", rootGroupList);

        // User-Analyse
        var userList = new List<string>();
        foreach (UserProcessInfo user in scanResult.ValidUsers)
        {
            // Direct when any resolved group is a root; otherwise the user qualified only through
            // a nested group.
            string isDirectInRoot = user.AllGroups.Any(g => scanResult.RootGroupDns.Contains(g)) ? "📍 Direktes Mitglied" : "🔗 Via Untergruppe";
            // Falls back to the first 40 characters of the DN when it has no CN part.
            string groupList = string.Join(", ", user.AllGroups.Select(g => ExtractCnFromDn(g) ?? g.Substring(0, Math.Min(40, g.Length))));
            userList.Add(
                $"  ✅ {user.UserName}\n" +
                $"     GUID: {user.ForeignId}\n" +
                $"     {isDirectInRoot}\n" +
                $"     memberOf: {user.MemberOfCount}, Gefunden: {user.AllGroups.Count}\n" +
                $"     Gruppen: {groupList}"
            );
        }

        string statInfo =
            $"📊 User-Scan Statistik:\n" +
            $"  • Total gescannt: {scanResult.TotalScanned}\n" +
            $"  • ❌ Ohne DN: {scanResult.SkippedWithoutDN}\n" +
            $"  • ❌ Ohne Gruppen: {scanResult.SkippedWithoutGroups}\n" +
            $"  • ❌ Nicht in Root: {scanResult.SkippedNotInRoot}\n" +
            $"  • ❌ Deaktiviert: {scanResult.SkippedInactive}\n" +
            $"  • ❌ Ohne GUID: {scanResult.SkippedWithoutGuid}\n" +
            $"  • ✅ ERKANNT: {scanResult.ValidUsers.Count}\n\n";

        // Skipped details are appended only when there are any.
        debug.ErkannteBenutzer = statInfo +
            $"👥 Erkannte Benutzer ({scanResult.ValidUsers.Count}):\n\n" +
            string.Join("\n\n", userList) +
            (scanResult.SkippedDetails.Count > 0
                ? $"\n\n❌ Übersprungen ({scanResult.SkippedDetails.Count}):\n" +
                  string.Join("\n", scanResult.SkippedDetails)
                : "");

        // Analyse
        BuildGroupAnalysis(debug, scanResult);
        return debug;
    }

    /// <summary>
    /// Builds group analysis and role categorization
    /// </summary>
    private void BuildGroupAnalysis(ADRoleDebugView debug, ADScanResult scanResult)
    {
        // Analyses every loaded group except the roots, not only groups under the roots, and
        // classifies the derived role names as existing, missing, protected or updatable.
        var allGroupDns = new HashSet<string>(scanResult.GroupsByDn.Keys, StringComparer.OrdinalIgnoreCase);
        var relevantGroupDns = new HashSet<string>(
            allGroupDns.Where(gDn => !scanResult.RootGroupDns.Contains(gDn)),
            StringComparer.OrdinalIgnoreCase
        );

        // Groups without a CN are dropped from the classification but still counted in
        // relevantGroupDns.
        List<(string Dn, string CN)> relevantGroupsWithNames = relevantGroupDns
            .Select(dn => (Dn: dn, CN: ExtractCnFromDn(dn)))
            .Where(x => x.CN.IsNotEmptyOrWhiteSpace())
            .ToList();

        var titleGroups = relevantGroupsWithNames.Where(x => x.CN.StartsWith(GROUP_Title, StringComparison.OrdinalIgnoreCase)).ToList();
        var locationGroups = relevantGroupsWithNames.Where(x => x.CN.StartsWith(GROUP_Location, StringComparison.OrdinalIgnoreCase)).ToList();

        // Same split as ProcessUserGroupsAndRoles: title and location groups are excluded, the
        // rest go through ConvertGroupNameToRoleName, and names differing only in case are merged.
        List<string> roleNames = relevantGroupsWithNames
            .Where(x => !((x.CN.StartsWith(GROUP_Title, StringComparison.OrdinalIgnoreCase)) ||
                        (x.CN.StartsWith(GROUP_Location, StringComparison.OrdinalIgnoreCase))))
            .Select(x => ConvertGroupNameToRoleName(x.CN))
            .Where(r => r.IsNotEmptyOrWhiteSpace())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x)
            .ToList();

        // Existing roles split further: protected ones are listed but never synchronised,
        // updatable ones can be added or removed by the import.
        List<string> existingRoles = roleNames.Where(r => scanResult.ExistingRoles.Contains(r)).ToList();
        List<string> missingRoles = roleNames.Where(r => !scanResult.ExistingRoles.Contains(r)).ToList();
        List<string> protectedRoles = existingRoles.Where(r => IsProtectedRole(r)).ToList();
        List<string> updatableRoles = existingRoles.Where(r => !IsProtectedRole(r)).ToList();

        debug.GesamtStatistik =
            $"📊 Statistik:\n" +
            $"  • Gefundene AD-Gruppen: {allGroupDns.Count}\n" +
            $"  • Relevante Gruppen: {relevantGroupDns.Count}\n" +
            $"  • Titel-Gruppen: {titleGroups.Count}\n" +
            $"  • Location-Gruppen: {locationGroups.Count}\n" +
            $"  • Rollen-Gruppen: {roleNames.Count}\n" +
            $"  • Davon in Elledex: {existingRoles.Count}\n" +
            $"  • Davon updatefähig: {updatableRoles.Count}\n" +
            $"  • Davon geschützt: {protectedRoles.Count}\n" +
            $"  • Nicht in Elledex: {missingRoles.Count}";

        debug.AlleAusgelesenenRollen = roleNames.Count > 0
            ? $"📋 Alle Rollen ({roleNames.Count}):\n\n" +
              string.Join("\n", roleNames.Select(r =>
              {
                  bool exists = scanResult.ExistingRoles.Contains(r);
                  bool isProtected = IsProtectedRole(r);
                  // Status precedence: missing wins over protected, protected over updatable.
                  string status = !exists ? "❌ Nicht in Elledex" : isProtected ? "🔒 Geschützt" : "✅ Updatefähig";
                  return $"  • {r} - {status}";
              }))
            : "Keine Rollen aus AD ausgelesen.";

        debug.AlleGefundenenGruppen = relevantGroupDns.Count > 0
            ? $"🔍 Alle Gruppen ({relevantGroupDns.Count}):\n\n" +
              string.Join("\n", relevantGroupDns.OrderBy(x => x).Select(dn => $"  • {ExtractCnFromDn(dn)}"))
            : "Keine Gruppen gefunden.";

        debug.RollenInElledex = existingRoles.Count > 0
            ? $"✅ In Elledex ({existingRoles.Count}):\n" + string.Join("\n", existingRoles.Select(r => $"  • {r}"))
            : "Keine.";

        debug.UpdatefaehigeRollen = updatableRoles.Count > 0
            ? $"🔄 Updatefähig ({updatableRoles.Count}):\n" + string.Join("\n", updatableRoles.Select(r => $"  • {r}"))
            : "Keine.";

        debug.GeschuetzteRollen = protectedRoles.Count > 0
            ? $"🔒 Geschützt ({protectedRoles.Count}):\n" + string.Join("\n", protectedRoles.Select(r => $"  • {r}"))
            : "Keine.";

        debug.NichtExistierendeRollen = missingRoles.Count > 0
            ? $"❌ Nicht in Elledex ({missingRoles.Count}):\n" + string.Join("\n", missingRoles.Select(r => $"  • {r}"))
            : "Alle vorhanden.";

        // ✅ HYBRID DEBUG INFORMATION für Live-Debugging
        debug.DebugInfo =
            $"🔍 Root-Gruppen: {scanResult.RootGroupDns.Count}\n" +
            string.Join("\n", scanResult.RootGroupDns.Select(rdn => $"  • {rdn}")) +
            $"\n\n📦 Gruppen total: {allGroupDns.Count}\n" +
            $"📌 Relevante Gruppen: {relevantGroupDns.Count}";
    }

    // ✅ FINAL APPLICATION METHODS
    private void ApplyChangesToRealUsers(List<UserChangeDto> userDtos)
    {
        // Replays the DTOs against the database in one object space and commits once after the
        // loop, so no user is written until every DTO has been processed.
        using (IObjectSpace os = Application.CreateObjectSpace(typeof(ApplicationUser)))
        {
            // ✅ LADE DEFAULT-ROLE EINMAL
            DevExpress.Persistent.BaseImpl.PermissionPolicy.PermissionPolicyRole defaultRole = FindRoleByName(os, "Default");

            // ✅ LADE ALLE VERFÜGBAREN ROLLEN EINMAL (Optimierung!)
            List<DevExpress.Persistent.BaseImpl.PermissionPolicy.PermissionPolicyRole> allRolesInDb = os.GetObjects<DevExpress.Persistent.BaseImpl.PermissionPolicy.PermissionPolicyRole>()
                .Where(r => r.Name.IsNotEmptyOrWhiteSpace())
                .ToList();

            var processedUsers = new List<string>();
            // successCount counts only users whose change was recognised below; countNew,
            // countUpdated and countDeleted feed the message and the log, and errorCount counts
            // skipped and failed DTOs.
            int successCount = 0;
            int errorCount = 0;
            int countNew = 0;
            int countUpdated = 0;
            int countDeleted = 0;

            foreach (UserChangeDto userDto in userDtos)
            {
                try
                {
                    // Error rows are skipped unless they are deletions, matching the filter used
                    // in the preview.
                    if (userDto.HasErrors && !userDto.IsDeletedFromAD)
                    {
                        processedUsers.Add($"⚠️ {userDto.UserName}: Übersprungen (fehlerhafte AD-Daten)");
                        errorCount++;
                        continue;
                    }

                    ApplicationUser user;
                    bool isNewUser = false;
                    bool userWasModified = false;
                    bool foreignIdChanged = false;

                    // ✅ User mit ForeignID suchen
                    user = FindUserByForeignId(os, userDto.ForeignID);
                    
                    // ✅ Falls nicht gefunden, nach UserName suchen
                    bool wasFoundByUserName = false;
                    // The name lookup covers users that exist without this ForeignID; their
                    // ForeignID is replaced further down.
                    if (user is null)
                    {
                        user = FindUserByUserName(os, userDto.UserName);
                        wasFoundByUserName = user is not null;
                    }

                    // ✅ Behandlung von gelöschten Usern (aus AD entfernt)
                    if (userDto.IsDeletedFromAD)
                    {
                        // A deleted row only deactivates: no field or role is touched, and a row
                        // whose user cannot be found is skipped without counting.
                        if (user is not null)
                        {
                            user.IsActive = false; // ✅ Deaktivieren wenn im AD gelöscht
                            processedUsers.Add($"🗑️ {user.UserName}: Deaktiviert (nicht mehr im AD)");
                            countDeleted++;
                            successCount++;
                        }
                        continue; // ✅ Skip weitere Verarbeitung für gelöschte User
                    }

                    // ✅ User erstellen falls nicht vorhanden
                    if (user is null)
                    {
                        // Only rows flagged new may create a user. A row flagged new whose bare
                        // record was already committed during the preview is found by ForeignID
                        // above and does not reach this branch.
                        if (!userDto.IsNewADUser)
                        {
                            // ⚠️ User sollte existieren aber ist nicht in der DB - Fehler!
                            processedUsers.Add($"⚠️ {userDto.UserName}: Nicht gefunden");
                            errorCount++;
                            continue;
                        }

                        user = os.CreateObject<ApplicationUser>();
                        user.ForeignID = userDto.ForeignID;
                        user.UserName = userDto.UserName;
                        user.BusinessAddress = os.CreateObject<Elledex.Module.BusinessObjects.Address>();
                        user.IsActive = true;
                        isNewUser = true;
                        countNew++;
                    }
                    else if (wasFoundByUserName)
                    {
                        // User wurde per UserName gefunden - ForeignID ist neu und gehört zu uns! (überschreibe sie)
                        if (user.ForeignID.IsEmptyOrWhiteSpace() || user.ForeignID != userDto.ForeignID)
                        {
                            user.ForeignID = userDto.ForeignID;
                            foreignIdChanged = true;
                        }
                    }

                    // ✅ Rollen hinzufügen (ALLE Rollen wurden bereits in PreviewView gesetzt)
                    int rolesAdded = 0;
                    if (userDto.NewRoles.IsNotEmptyOrWhiteSpace())
                    {
                        // Names are matched ignoring case against the preloaded role list; unknown
                        // names and roles the user already has are skipped.
                        foreach (string roleName in ParseRoleList(userDto.NewRoles))
                        {
                            // ✅ Rolle aus der geladenen Liste holen
                            DevExpress.Persistent.BaseImpl.PermissionPolicy.PermissionPolicyRole role = allRolesInDb.FirstOrDefault(r => r.Name.Equals(roleName, StringComparison.OrdinalIgnoreCase));

                            // ✅ Nur hinzufügen wenn noch nicht zugewiesen
                            if (role is not null && !user.Roles.Contains(role))
                            {
                                user.Roles.Add(role);
                                rolesAdded++;
                            }
                        }
                    }

                    // ✅ Rollen entfernen
                    int rolesRemoved = 0;
                    // Removal is skipped for rows flagged new, whatever RemovedRoles holds.
                    if (!userDto.IsNewADUser && userDto.RemovedRoles.IsNotEmptyOrWhiteSpace())
                    {
                        foreach (string roleName in ParseRoleList(userDto.RemovedRoles))
                        {
                            // Searches only among the user's current roles, ignoring case.
                            DevExpress.Persistent.BaseImpl.PermissionPolicy.PermissionPolicyRole role = user.Roles.FirstOrDefault(r => r.Name.Equals(roleName, StringComparison.OrdinalIgnoreCase));
                            if (role is not null)
                            {
                                user.Roles.Remove(role);
                                rolesRemoved++;
                            }
                        }
                    }

                    // ✅ User-Eigenschaften setzen
                    user.FirstName = userDto.FirstName;
                    // All imported values are written whether or not they changed, so the database
                    // ends up equal to the scanned values.
                    user.LastName = userDto.LastName;
                    user.EmailAddress = userDto.EmailAddress;
                    user.Department = userDto.Department;
                    user.CompanyName = userDto.CompanyName;
                    user.BusinessTelephoneNumber = userDto.BusinessTelephoneNumber;
                    user.MobileTelephoneNumber = userDto.MobileTelephoneNumber;
                    user.Title = userDto.Title;

                    // ✅ Address: Immer aktualisieren, sogar wenn alle Felder null sind!
                    // Sicherstellen dass BusinessAddress existiert
                    if (user.BusinessAddress is null)
                    {
                        user.BusinessAddress = os.CreateObject<Elledex.Module.BusinessObjects.Address>();
                    }

                    // Setze auch OfficeLocation im User-Property
                    user.OfficeLocation = userDto.OfficeLocation;

                    if (user.BusinessAddress is not null)
                    {
                        user.BusinessAddress.City = userDto.City;
                        user.BusinessAddress.Street = userDto.Street;
                        user.BusinessAddress.ZipPostal = userDto.ZipPostal;
                    }

                    // ✅ FALLBACK: Default-Role IMMER hinzufügen (auch bei neuem User)
                    bool wasModified = false;
                    // Default is added to every processed non-deleted user that lacks it, new or
                    // existing.
                    if (defaultRole is not null && !user.Roles.Contains(defaultRole))
                    {
                        user.Roles.Add(defaultRole);
                        wasModified = true;
                    }

                    // Änderungen detektieren
                    if (isNewUser)
                    {
                        // Neuer User: IMMER speichern (auch wenn Default-Role schon vorhanden)
                        userWasModified = true;
                    }
                    else if (rolesAdded > 0 || rolesRemoved > 0)
                    {
                        // Only the first matching reason counts, so each existing user increments
                        // countUpdated at most once; a user with none of these reasons is not
                        // counted as success.
                        userWasModified = true;
                        countUpdated++;
                    }
                    else if (wasModified)
                    {
                        // Default-Role wurde hinzugefügt
                        userWasModified = true;
                        countUpdated++;
                    }
                    else if (foreignIdChanged)
                    {
                        // ForeignID wurde aktualisiert (User hinzugefügt zu LDAP-Import)
                        userWasModified = true;
                        countUpdated++;
                    }
                    else if (userDto.IsUpdatedADUser)
                    {
                        // ✅ User-Eigenschaften erlauben (auch ohne Rollenänderung)
                        userWasModified = true;
                        countUpdated++;
                    }

                    // ✅ Beschreibung des Changes
                    if (userWasModified)
                    {
                        string changeType = isNewUser ? "🆕" : "✅";
                        string changeDetails = "";
                        if (!isNewUser && (rolesAdded > 0 || rolesRemoved > 0))
                        {
                            changeDetails = $" (➕{rolesAdded}, ➖{rolesRemoved})";
                        }
                        else if (!isNewUser && wasModified)
                        {
                            changeDetails = $" (+Default)";
                        }
                        else if (foreignIdChanged)
                        {
                            changeDetails = $" (ForeignID aktualisiert)";
                        }
                        processedUsers.Add($"{changeType} {user.UserName}{changeDetails}");
                        successCount++;
                    }
                }
                catch (Exception ex)
                {
                    processedUsers.Add($"❌ {userDto.UserName}: {ex.Message}");
                    errorCount++;
                    ex.Save();
                }
            }

            try
            {
                // Single commit for the whole batch; the log and summary follow only when it
                // succeeds.
                os.CommitChanges();

                // Schreiben der Log-Datei SOFORT nach dem Erfolg
                string logFile = WriteADImportLog(userDtos, countNew, countUpdated, countDeleted, errorCount);

                // ✅ Kurze InformationType Meldung
                Application.ShowViewStrategy.ShowMessage(
                    $"✅ AD-Synchronisation abgeschlossen:\n\n" +
                    $"🆕 Neue Benutzer: {countNew}\n" +
                    $"✅ Aktualisiert: {countUpdated}\n" +
                    $"🗑️ Deaktiviert: {countDeleted}\n" +
                    $"❌ Fehler: {errorCount}\n" +
                    $"📊 Verarbeitet: {successCount} von {userDtos.Count}",
                    InformationType.Success,
                    3000
                );
                
                // ✅ Benutzer fragen ob Log-Datei geöffnet werden soll
                if (!string.IsNullOrWhiteSpace(logFile) && System.IO.File.Exists(logFile))
                {
                    DialogResult result = System.Windows.Forms.MessageBox.Show(
                        $"Log-Datei öffnen?\n\n{logFile}",
                        "AD-Import Log",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question
                    );
                    
                    if (result == DialogResult.Yes)
                    {
                        // UseShellExecute opens the log in the program associated with its file
                        // type.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(logFile) { UseShellExecute = true });
                    }
                }
            }
            catch (Exception ex)
            {
                // A commit failure is shown without rethrowing; no log is written because writing
                // it follows the commit.
                ex.ShowWithoutThrowException(Application, "FEHLER beim Speichern!");
            }
        }
    }

    // ✅ ParseRoleList
    private List<string> ParseRoleList(string rolesCsv)
    {
        // Splits on commas, trims each name and drops blank pieces, e.g. "Sales, , Finance" gives
        // [Sales, Finance].
        if (rolesCsv.IsEmptyOrWhiteSpace())
            return new List<string>();

        return rolesCsv.Split(',')
            .Select(r => r.Trim())
            .Where(r => r.IsNotEmptyOrWhiteSpace())
            .ToList();
    }

    /// <summary>Prüft, ob ein Rollenname geschützt ist</summary>
    private bool IsProtectedRole(string roleName)
    {
        if (roleName.IsEmptyOrWhiteSpace())
            return false;

        // Prüfe auf exakte Übereinstimmung oder reservierten Prefix
        foreach (string protected_ in PROTECTED_ROLES.Split(';'))
        {
            // Example: "admin", "ADMIN_read" and "Stammdaten-Edit" are protected; "Administrators"
            // is not, since the character after "admin" is neither '-' nor '_'.
            string protectedRole = protected_.Trim();
            if (protectedRole.IsEmptyOrWhiteSpace())
                continue;

            // Exakte Übereinstimmung
            if (roleName.Equals(protectedRole, StringComparison.OrdinalIgnoreCase))
                return true;

            // Rollen, die mit einem geschützten Namen plus "-" oder "_" beginnen
            if (roleName.StartsWith(protectedRole + "-", StringComparison.OrdinalIgnoreCase) ||
                roleName.StartsWith(protectedRole + "_", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>Konvertiert AD-Gruppenname zu Elledex-Rollenname (handhabt optionale "org_ID_" Prefix)</summary>
    private string ConvertGroupNameToRoleName(string groupCn)
    {
        if (groupCn.IsEmptyOrWhiteSpace())
            return null;

        // Example: "org_ID_Sales-exch" becomes "Sales", "Support" stays "Support", and
        // "org_ID_-exch" shrinks to "" and returns null.
        string result = groupCn;

        // Entferne optionalen "org_ID_" Prefix falls vorhanden
        if (result.StartsWith(AD_ROLE_PREFIX_OPTIONAL, StringComparison.OrdinalIgnoreCase))
        {
            result = result.Substring(AD_ROLE_PREFIX_OPTIONAL.Length);
        }

        // Entferne optionalen "-exch" Suffix falls vorhanden (Exchange-Gruppen)
        if (result.EndsWith(ROLE_SUFFIX_EXCH, StringComparison.OrdinalIgnoreCase))
        {
            result = result.Substring(0, result.Length - ROLE_SUFFIX_EXCH.Length);
        }

        return result.IsEmptyOrWhiteSpace() ? null : result;
    }

    /// <summary>Loads ALL groups in the domain once (not for every user!)</summary>
    private Dictionary<string, List<string>> LoadAllGroupsOnce(DirectoryEntry root)
    {
        // Reads every group object once with only its DN and member list; all group resolution
        // during the scan works on this map instead of querying per user.
        var groupMembers = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        using DirectorySearcher ds = new DirectorySearcher(root)
        {
            Filter = "(objectClass=group)",
            SizeLimit = 0,
            PageSize = 1000
        };
        ds.PropertiesToLoad.Add("distinguishedName");
        ds.PropertiesToLoad.Add("member");

        using SearchResultCollection groups = ds.FindAll();
        foreach (SearchResult r in groups)
        {
            try
            {
                // Groups without a DN are skipped, and an entry that throws is dropped by the
                // empty catch, so such a group is simply absent from the map.
                string gDn = r.Properties["distinguishedName"]?[0]?.ToString();
                if (gDn.IsEmptyOrWhiteSpace()) continue;

                List<string> members = new();
                if (r.Properties.Contains("member"))
                {
                    // Members are stored as raw DN strings; a group without a member attribute
                    // maps to an empty list.
                    foreach (object m in r.Properties["member"])
                        members.Add(m.ToString());
                }

                groupMembers[gDn] = members;
            }
            catch { }
        }

        return groupMembers;
    }

    /// <summary>
    /// Primary method to find all AD group memberships for a user.
    /// Examines both direct memberOf attribute and iterative group membership checking.
    /// </summary>
    private HashSet<string> GetAllGroupsForUserFast(SearchResult userResult,
        Dictionary<string, List<string>> groupsByDn, Dictionary<string, List<string>> memberToGroupsIndex = null)
    {
        // Breadth-first resolution of a user's groups: phase 1 seeds from memberOf, phase 2 adds
        // groups whose member list names the user, phase 3 climbs to every group containing an
        // already found group. foundGroups doubles as the visited set, so cycles terminate.
        // Example: user in G1, G1 listed in G2, G2 listed in G3 gives {G1, G2, G3}.
        var foundGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var processQueue = new Queue<string>();

        // Phase 1: Direct memberOf attribute lookup
        if (userResult.Properties.Contains("memberOf") && userResult.Properties["memberOf"].Count > 0)
        {
            foreach (object? g in userResult.Properties["memberOf"])
            {
                string gDn = g.ToString();
                if (gDn.IsNotEmptyOrWhiteSpace())
                {
                    processQueue.Enqueue(gDn);
                    foundGroups.Add(gDn);
                }
            }
        }

        // Phase 2: Query group members lists for transitive group memberships (OPTIMIERT mit Index)
        string userDn = userResult.Properties["distinguishedName"]?[0]?.ToString();
        // The reverse index yields the groups whose member list contains the user directly;
        // without an index every member list is searched.
        if (userDn.IsNotEmptyOrWhiteSpace())
        {
            // ✅ OPTIMIERT: Nutze Reverse Index wenn verfügbar (statt contains() auf alle Gruppen)
            if (memberToGroupsIndex is not null && memberToGroupsIndex.TryGetValue(userDn, out var groups))
            {
                foreach (string gDn in groups)
                {
                    if (!foundGroups.Contains(gDn))
                    {
                        foundGroups.Add(gDn);
                        processQueue.Enqueue(gDn);
                    }
                }
            }
            else
            {
                // Fallback: Alte Methode wenn Index nicht verfügbar
                foreach (var (gDn, memberDns) in groupsByDn)
                {
                    if (memberDns.Any(memberDn => memberDn.Equals(userDn, StringComparison.OrdinalIgnoreCase)) && !foundGroups.Contains(gDn))
                    {
                        foundGroups.Add(gDn);
                        processQueue.Enqueue(gDn);
                    }
                }
            }
        }

        // Phase 3: Process discovered groups for nested memberships
        // Find which groups contain discovered groups as members
        while (processQueue.Count > 0)
        {
            // Each dequeued group is searched for in every group's member list, so the cost grows
            // with the number of groups times the number of found groups.
            string currentGroupDn = processQueue.Dequeue();

            // Find groups containing this group as a member
            foreach (var (gDn, memberDns) in groupsByDn)
            {
                if (memberDns.Contains(currentGroupDn) && !foundGroups.Contains(gDn))
                {
                    foundGroups.Add(gDn);
                    processQueue.Enqueue(gDn);
                }
            }
        }

        return foundGroups;
    }

    /// <summary>Checks user activation status from search result</summary>
    private bool IsActiveFromSearchResult(SearchResult sr)
    {
        try
        {
            // Example: 514 has bit 0x2 set (514 & 2 = 2) and counts as disabled; 512 gives 0 and
            // counts as active. A missing or unreadable attribute counts as active.
            if (sr.Properties.Contains("userAccountControl") && sr.Properties["userAccountControl"].Count > 0)
            {
                // UAC Flag ACCOUNTDISABLE = 0x2 (2)
                int uac = Convert.ToInt32(sr.Properties["userAccountControl"][0]);
                return (uac & 0x2) == 0; // aktiv wenn ACCOUNTDISABLE nicht gesetzt ist
            }

            return true; // Default: aktiv wenn nicht angegeben
        }
        catch
        {
            return true;
        }
    }

    /// <summary>Extrahiert eine Property aus einem SearchResult ohne dass ein extra AD-Call nötig ist</summary>
    private string GetPropFromSearchResult(SearchResult sr, string prop)
    {
        try
        {
            // Only the first value of a multi-valued attribute is returned; missing, empty or
            // failing reads all give "", never null.
            if (sr.Properties.Contains(prop) && sr.Properties[prop].Count > 0)
                return sr.Properties[prop][0]?.ToString() ?? "";
            return "";
        }
        catch
        {
            return "";
        }
    }

    private bool SomethingChangedFromSearchResult(ApplicationUser user, SearchResult sr)
    {
        // Compares stored values with the scanned attributes field by field; Title and
        // OfficeLocation are not part of it because they come from groups and are compared in
        // ProcessUserGroupsAndRoles.
        return user.FirstName != GetPropFromSearchResult(sr, "givenName") ||
               user.LastName != GetPropFromSearchResult(sr, "sn") ||
               user.EmailAddress != GetPropFromSearchResult(sr, "mail") ||
               user.Department != GetPropFromSearchResult(sr, "department") ||
               user.CompanyName != GetPropFromSearchResult(sr, "company") ||
               user.BusinessTelephoneNumber != GetPropFromSearchResult(sr, "telephoneNumber") ||
               user.MobileTelephoneNumber != GetPropFromSearchResult(sr, "mobile") ||
               user.BusinessAddress?.City != GetPropFromSearchResult(sr, "l") ||
               user.BusinessAddress?.Street != GetPropFromSearchResult(sr, "streetAddress") ||
               user.BusinessAddress?.ZipPostal != GetPropFromSearchResult(sr, "postalCode");
    }

    /// <summary>Extrahiert CN (Common Name) aus einem Distinguished Name (DN)</summary>
    private string ExtractCnFromDn(string dn)
    {
        try
        {
            // Returns the value of the first comma-separated part starting with CN=, e.g.
            // "CN=Sales,OU=Groups,DC=dom" gives "Sales"; a null DN or one without such a part
            // returns null.
            string[] parts = dn.Split(',');
            foreach (string part in parts)
            {
                if (part.TrimStart().StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                {
                    return part.Substring(part.IndexOf('=') + 1);
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>Maskiert Sonderzeichen für einen Wert in einem LDAP-Suchfilter</summary>
    private static string EscapeLdapFilterValue(string value)
    {
        // Null or empty input is returned unchanged.
        if (string.IsNullOrEmpty(value))
            return value;

        // Replaces the five characters with meaning in a filter value by a backslash and two hex
        // digits, e.g. "Sales (EU)*" becomes "Sales \28EU\29\2a"; every other character is copied.
        var escaped = new System.Text.StringBuilder(value.Length);
        foreach (char ch in value)
        {
            switch (ch)
            {
                case '\\': escaped.Append("\\5c"); break;
                case '*': escaped.Append("\\2a"); break;
                case '(': escaped.Append("\\28"); break;
                case ')': escaped.Append("\\29"); break;
                case '\0': escaped.Append("\\00"); break;
                default: escaped.Append(ch); break;
            }
        }
        return escaped.ToString();
    }

    /// <summary>Builds transitive closure of child groups from root group DNs</summary>
    private void BuildTransitiveChildGroups(HashSet<string> rootGroupDns,
        Dictionary<string, List<string>> groupsByDn, HashSet<string> childGroupDns)
    {
        // Breadth-first walk downward from the roots through member lists; a member counts as a
        // group only if it is itself a key of groupsByDn, and visited, seeded with the roots,
        // stops cycles. Example: root R lists G1 and a user, G1 lists G2, giving children {G1,
        // G2}.
        var queue = new Queue<string>(rootGroupDns);
        var visited = new HashSet<string>(rootGroupDns, StringComparer.OrdinalIgnoreCase);

        while (queue.Count > 0)
        {
            string currentGroupDn = queue.Dequeue();

            if (groupsByDn.ContainsKey(currentGroupDn))
            {
                foreach (string memberDn in groupsByDn[currentGroupDn])
                {
                    // Prüfe ob das Mitglied eine Gruppe ist (existiert in groupsByDn)
                    if (!visited.Contains(memberDn) && groupsByDn.ContainsKey(memberDn))
                    {
                        childGroupDns.Add(memberDn);
                        visited.Add(memberDn);
                        queue.Enqueue(memberDn);
                    }
                }
            }
        }
    }

    /// <summary>Versucht zuerst die AD-Verbindung mit den angegebenen Credentials. Bei Fehler Fallback auf die gleichen Credentials mit ".local"-angehängtem Domainnamen.</summary>
    private DirectoryEntry TryCreateDirectoryEntryWithFallback(ADCredentialObject cred)
    {
        // Windows-user mode skips all fallbacks and returns the entry without a bind check here.
        if (cred.UseCurrentWindowsUser)
        {
            return CreateDirectoryEntry(cred);
        }

        string originalDomain = cred.Domain;
        string username = cred.Username;
        string password = cred.Password;
        Exception lastException = null;

        // 1. Versuch: Ping für angegebene Domain
        if (PingHost(originalDomain))
        {
            try
            {
                var entry = new DirectoryEntry($"LDAP://{originalDomain}", username, password);
                _ = entry.NativeObject; // Erzwingt Authentifizierung (forciert exception bei falschen Credentials)
                return entry;
            }
            catch (Exception ex)
            {
                lastException = ex;
                
                // 2. Versuch: Backslash-Domain (falls username kein \ oder @ enthält - also reiner Username)
                // Wichtig: UPN-Benutzernamen (z.B. user@domain.local) nicht kürzen!
                if (!username.Contains("\\") && !username.Contains("@"))
                {
                    // Example: domain "dom.ain" and username "svc" give "dom\svc"; a domain
                    // without a dot is used whole as the prefix.
                    string shortDomain = originalDomain.Contains(".") ? originalDomain.Split('.')[0] : originalDomain;
                    string backslashUsername = $"{shortDomain}\\{username}";
                    
                    try
                    {
                        var entry = new DirectoryEntry($"LDAP://{originalDomain}", backslashUsername, password);
                        _ = entry.NativeObject;
                        cred.Username = backslashUsername; // Aktualisiere Credentials damit DetailView es anzeigt
                        return entry;
                    }
                    catch (Exception ex2)
                    {
                        lastException = ex2;
                    }
                }
            }
        }
        else
        {
            // An unreachable host skips both binds for it and moves on to the ".local" attempt.
            lastException = new Exception($"Der Domain Controller '{originalDomain}' ist nicht erreichbar.");
        }

        // 3. Versuch: .local-Fallback
        // Nur wenn die domain nicht bereits auf .local endet und auch keine IP-Adresse ist
        bool isIp = System.Net.IPAddress.TryParse(originalDomain, out _);
        // Example: "dom" is retried as "dom.local"; a domain already ending in ".local" or an IP
        // address is not retried.
        if (!originalDomain.EndsWith(".local", StringComparison.OrdinalIgnoreCase) && !isIp)
        {
            string newDomain = $"{originalDomain}.local";
            
            if (PingHost(newDomain))
            {
                try
                {
                    var entry = new DirectoryEntry($"LDAP://{newDomain}", username, password);
                    _ = entry.NativeObject;
                    cred.Domain = newDomain; // Wichtig, damit User zur nächsten Verbindung erfolgreich zuordnen kann
                    return entry;
                }
                catch (Exception ex)
                {
                    lastException = ex;
                }
            }
            else
            {
                 lastException = new Exception($"Der Domain Controller '{newDomain}' ist nicht erreichbar.");
            }
        }

        // Reached only when every attempt failed; the message carries the last recorded failure.
        throw new DevExpress.ExpressApp.UserFriendlyException($"AD-Verbindung zu '{originalDomain}' fehlgeschlagen. Alle Anmeldeversuche schlugen fehl.\n\n{lastException?.Message}");
    }

    private DirectoryEntry CreateDirectoryEntry(ADCredentialObject cred)
    {
        if (cred.UseCurrentWindowsUser)
        {
            if (!string.IsNullOrWhiteSpace(cred.Domain))
            {
                // Bei Windows-User-Modus: Nur Domain-Pfad ohne Anmeldedaten
                return new DirectoryEntry($"LDAP://{cred.Domain}");
            }
            else
            {
                return new DirectoryEntry("LDAP://");
            }
        }

        // Explicit credentials require a reachable host; the entry is then created without a bind
        // test, unlike in TryCreateDirectoryEntryWithFallback.
        if (!PingHost(cred.Domain))
        {
            throw new DevExpress.ExpressApp.UserFriendlyException($"Der Domain Controller '{cred.Domain}' ist nicht erreichbar.");
        }
        return new DirectoryEntry($"LDAP://{cred.Domain}", cred.Username, cred.Password);
    }

    private bool PingHost(string host)
    {
        try
        {
            // ICMP echo with a 1000 ms timeout; any exception, such as an unresolvable name,
            // counts as unreachable, and callers then skip bind attempts for that host.
            using var pinger = new System.Net.NetworkInformation.Ping();
            var reply = pinger.Send(host, 1000); // 1 Sekunde Timeout
            return reply != null && reply.Status == System.Net.NetworkInformation.IPStatus.Success;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Prüft ob ein User echte Daten hat (nicht nur vom IdentityBuilder erstellt)</summary>
    private bool UserHasRealData(ApplicationUser user)
    {
        // ✅ Echte Bedingungen: irgendein echtes Feld ist gesetzt (NICHT [Custom] Felder)
        if (user.FirstName.IsNotEmptyOrWhiteSpace() ||
            user.LastName.IsNotEmptyOrWhiteSpace() ||
            user.Title.IsNotEmptyOrWhiteSpace() ||
            user.EmailAddress.IsNotEmptyOrWhiteSpace() ||
            user.BusinessTelephoneNumber.IsNotEmptyOrWhiteSpace() ||
            user.MobileTelephoneNumber.IsNotEmptyOrWhiteSpace())
        {
            // Any one of these six fields is enough; Department, CompanyName and the address
            // fields are not checked.
            return true;
        }

        // ✅ Oder: hat echte Rollen (NICHT nur Default)
        if (user.Roles is not null && user.Roles.Any(r => !IsProtectedRole(r.Name)))
        {
            // Protected roles are ignored, so a user holding only Default has no real data and is
            // reported as new.
            return true;
        }

        return false;
    }
}
