/*
 * Lets a user whose role may edit the application model publish the stored layout of the current
 * DetailView or ListView from their own model difference into the global model difference (the
 * record with an empty UserId), and restore the global model from a saved backup. Publishing first
 * asks for a name, stores a copy of the global XML as a ModelDifference whose UserId starts with
 * "Backup-", prunes backups beyond MaxBackups, and then merges the user's view node into the
 * global XML. Restoring copies a backup's XML over the global aspect as a whole. After either
 * action succeeds, a static flag disables both actions on every later activation within the same
 * process.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;
using Elledex.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Elledex.Module.Controllers;

public class PushSingleViewToGlobalController : ViewController
{
    /// <summary>
    /// Präfix für Backup-ModelDifference-Einträge und ContextID
    /// </summary>
    const string präfixAndContextID = "Backup";
    /// <summary>
    /// Maximale Anzahl der zu speichernden Backups (ältere werden gelöscht)
    /// </summary>
    const int MaxBackups = 10;

    public PushSingleViewToGlobalController()
    {
        // Any view type is accepted here; PushAction_Execute rejects view types other than
        // DetailView and ListView at run time.
        TargetViewType = DevExpress.ExpressApp.ViewType.Any;

        // SimpleAction erstellen
        PushAction = new SimpleAction(this, this.GetActionID(nameof(PushAction)), DevExpress.Persistent.Base.PredefinedCategory.Tools)
        {
            Caption = "Ansicht veröffentlichen (BETA!)",
            ToolTip = "Veröffentlicht die aktuelle Ansicht global. Die Anzeige der Ansicht ist von weiteren Komponenten wie Berechtigungen abhängig",
            ImageName = "ModelEditor_ModelMerge",
            ConfirmationMessage = "Bitte sichen Sie das globale Model vorab! Fortfahren?"
        };
        PushAction.Execute += PushAction_Execute;

        // SingleChoiceAction zum Wiederherstellen eines Backups
        RestoreBackupAction = new SingleChoiceAction(this, this.GetActionID(nameof(RestoreBackupAction)), DevExpress.Persistent.Base.PredefinedCategory.Tools)
        {
            Caption = "Globales Modell wiederherstellen",
            ImageName = "ModelEditor_ModelMerge",
            ToolTip = "Stellt eine gesicherte Version des globalen Modells wieder her"
        };
        RestoreBackupAction.Execute += RestoreBackupAction_Execute;
    }


    /// <summary>
    /// Re-evaluated on each activation: the actions are active only when a current user exists and
    /// at least one of that user's roles is a PermissionPolicyRole with CanEditModel or
    /// IsAdministrative. Roles of other types are ignored.
    /// </summary>
    protected override void OnActivated()
    {
        base.OnActivated();

        // Aktion nur verfügbar, wenn Nutzer Modell bearbeiten darf
        bool canEditModel =
            Application.CurrentUser is { } user &&
            user.Roles.OfType<DevExpress.Persistent.BaseImpl.PermissionPolicy.PermissionPolicyRole>()
                 .Any(r => r.CanEditModel || r.IsAdministrative);

        PushAction.Active["EditModelAvailable"] = canEditModel;
        RestoreBackupAction.Active["EditModelAvailable"] = canEditModel;

        // The flag is static, so once any instance has published or restored, both actions stay
        // disabled for every new view in this process, and the backup list is no longer reloaded.
        if (restartRequiered)  // Sind über die Routine einmal die Einstellungen geändert worden, sind weitere Benutzeränderungen nicht mehr zulässig
        {
            DeactivateActions();
            return;
        }

        InitRestoreBackupAction();
    }

    /// <summary>
    /// Uses the Enabled key rather than Active, so the buttons can remain visible but cannot be
    /// clicked; the flag is never reset in this class.
    /// </summary>
    void DeactivateActions()
    {
        restartRequiered = true;
        PushAction.Enabled["RestartRequiered"] = false;
        RestoreBackupAction.Enabled["RestartRequiered"] = false;
    }

    /// <summary>
    /// Rebuilds the restore choices from the database on each activation. Cleanup runs first, so at
    /// most MaxBackups items are listed.
    /// </summary>
    private void InitRestoreBackupAction()
    {
        // Items neu laden
        RestoreBackupAction.Items.Clear();

        try
        {
            using var os = Application.CreateObjectSpace(typeof(ModelDifference));
            TryCleanupOldBackups(os);
            GetBackups(os).ToList()
                .ForEach(b =>
                {
                    // Only the display text drops "Backup-" (Replace removes every occurrence, not
                    // just the prefix). The item's Data keeps the full UserId, which
                    // RestoreBackupAction_Execute uses to find the record.
                    string displayName = b.UserId.Replace("Backup-", "");
                    RestoreBackupAction.Items.Add(new ChoiceActionItem(displayName, b.UserId));
                });
        }
        catch (Exception ex)
        {
            // Any failure is only recorded, so the choice list may be empty or partly filled.
            ex.Save();
        }
    }

    /// <summary>
    /// Sorted by the timestamp at the end of UserId, newest first, regardless of the chosen name.
    /// </summary>
    private static IOrderedQueryable<ModelDifference> GetBackups(DevExpress.ExpressApp.IObjectSpace os)
    {
        // The StartsWith filter is applied to the query, but sorting happens in memory after
        // ToList because it relies on Substring of computed lengths. The last 15 characters match
        // the yyyyMMdd_HHmmss stamp (8 + 1 + 6), so "Backup-A-" plus stamp sorts by time
        // regardless of name. Math.Max keeps ids shorter than 15 characters whole, and the full
        // UserId breaks ties.
        var query = os.GetObjectsQuery<ModelDifference>();
        return query
            .Where(m => !string.IsNullOrEmpty(m.UserId) && m.UserId.StartsWith("Backup-"))
            .ToList()
            .AsQueryable()
            .OrderByDescending(m => m.UserId.Substring(Math.Max(0, m.UserId.Length - 15)))
            .ThenByDescending(m => m.UserId);
    }

    /// <summary>
    /// Keeps the newest MaxBackups entries (by the order from GetBackups) and deletes the rest.
    /// CommitChanges saves every pending change in the passed object space, so on the push path it
    /// also stores the just-created backup whenever something is deleted. Errors are swallowed.
    /// </summary>
    private static void TryCleanupOldBackups(DevExpress.ExpressApp.IObjectSpace os)
    {
        try
        {
            var backupsToDelete = GetBackups(os)
               .Skip(MaxBackups)
               .ToList();

            // Returns before committing when there are 10 or fewer backups.
            if (!backupsToDelete.Any())
            {
                return;
            }
            backupsToDelete.ForEach(del => os.Delete(del));

            os.CommitChanges();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Merges source into target in place: source attributes overwrite or add to target attributes,
    /// while target attributes and children that are absent from source are kept. Example: target
    /// Column Id="X" Width="50" and source Column Id="X" Width="80" plus Column Id="Y" give X with
    /// Width 80, and Y is appended.
    /// </summary>
    private static void MergeXElements(XElement target, XElement source)
    {
        if (target == null || source == null)
        {
            return;
        }

        // Attribute übernehmen/überschreiben
        source.Attributes().ToList().ForEach(attr => target.SetAttributeValue(attr.Name, attr.Value));

        // child-elemente rekursiv mergen oder hinzufügen
        source.Elements().ToList().ForEach(sChild =>
        {
            var sId = sChild.Attribute("Id")?.Value;

            XElement? tChild = null;

            // Children with an Id are matched by local name and Id. Children without one are
            // matched to the first target child of the same local name, so among repeated unnamed
            // siblings only the first is merged into.
            if (sId.IsNotEmptyOrWhiteSpace())
            {
                tChild = target.Elements().FirstOrDefault(e => e.Name.LocalName == sChild.Name.LocalName && e.Attribute("Id")?.Value == sId);
            }
            else
            {
                tChild = target.Elements().FirstOrDefault(e => e.Name.LocalName == sChild.Name.LocalName);
            }

            // An unmatched source child is deep-copied by reparsing its text, so the source tree
            // is left unchanged.
            if (tChild == null)
            {
                // einfach hinzufügen
                target.Add(XElement.Parse(sChild.ToString()));
            }
            else
            {
                // rekursiv mergen
                MergeXElements(tChild, sChild);
            }
        });
    }

    /// <summary>
    /// Data holds the full backup UserId set in InitRestoreBackupAction; a missing selection or
    /// empty id does nothing.
    /// </summary>
    private void RestoreBackupAction_Execute(object sender, SingleChoiceActionExecuteEventArgs e)
    {
        if (e.SelectedChoiceActionItem is null)
        {
            return;
        }

        string backupId = e.SelectedChoiceActionItem.Data as string;
        if (string.IsNullOrEmpty(backupId))
        {
            return;
        }

        using var os = Application.CreateObjectSpace(typeof(ModelDifference));

        // Globale Einstellungen (UserId = string.Empty)
        var globalDiff = os.GetObjectsQuery<ModelDifference>()
                                 .FirstOrDefault(m => string.IsNullOrEmpty(m.UserId));
        // The global record is the first one with a null or empty UserId; ContextId is not checked
        // here.
        if (globalDiff == null)
        {
            global::Elledex.Extensions.MessageAndExceptionsExtensions.ShowToastMsg("Globale Einstellungen nicht gefunden.", Application, DevExpress.ExpressApp.InformationType.Warning);
            return;
        }

        // Backup laden
        var backupDiff = os.GetObjectsQuery<ModelDifference>().FirstOrDefault(m => m.UserId == backupId);
        if (backupDiff == null)
        {
            global::Elledex.Extensions.MessageAndExceptionsExtensions.ShowToastMsg("Backup nicht gefunden.", Application, DevExpress.ExpressApp.InformationType.Warning);
            return;
        }

        // The aspect with an empty name holds the default model XML; a backup without one, or with
        // empty XML, is refused before anything changes.
        var backupAspect = backupDiff.Aspects.FirstOrDefault(a => a.Name.IsEmptyOrWhiteSpace());
        if (backupAspect == null || backupAspect.Xml.IsEmptyOrWhiteSpace())
        {
            global::Elledex.Extensions.MessageAndExceptionsExtensions.ShowToastMsg("Backup nicht gefunden oder ungültig.", Application, DevExpress.ExpressApp.InformationType.Warning);
            return;
        }

        var globalAspect = globalDiff.Aspects.FirstOrDefault(a => a.Name.IsEmptyOrWhiteSpace()); // null-Name bedeutet globale Einstellungen
        // If the global record has no default aspect yet, one is created and attached to it so the
        // backup XML has somewhere to go.
        if (globalAspect == null)
        {
            var aspectTypeInfo = os.TypesInfo.FindTypeInfo(typeof(ModelDifferenceAspect));
            globalAspect = (ModelDifferenceAspect)os.CreateObject(aspectTypeInfo.Type);
            globalAspect.Name = null;
            globalAspect.Owner = globalDiff;
        }
        // This replaces the whole global XML rather than merging; any global change made after the
        // backup was taken is lost.
        globalAspect.Xml = backupAspect.Xml;

        // The owner is marked modified so that the commit saves the record together with its
        // aspect.
        os.SetModified(globalDiff);
        os.CommitChanges();

        global::Elledex.Extensions.MessageAndExceptionsExtensions.ShowToastMsg("Backup wurde erfolgreich wiederhergestellt.", Application, DevExpress.ExpressApp.InformationType.Success);
        global::Elledex.Extensions.MessageAndExceptionsExtensions.ShowToastMsg("Ein Neustart der Anwendung ist erforderlich, damit die Änderungen für alle Benutzer vollständig übernommen werden.", Application, DevExpress.ExpressApp.InformationType.Warning);
        DeactivateActions();
    }
    /// <summary>
    /// Persists the user's current layout before reading it from the database, so the published
    /// node matches what is on screen.
    /// </summary>
    private void PushAction_Execute(object sender, SimpleActionExecuteEventArgs e)
    {
        // Aktuelles View-Layout speichern
        View.SaveModel();
        Application.SaveModelChanges();
        Frame.GetController<SaveLayoutController>()?.SaveLayoutAction.DoExecute();

        // Prüfen, ob aktuelle View unterstützt wird
        string viewType = View switch
        {
            DevExpress.ExpressApp.DetailView   => nameof(DevExpress.ExpressApp.DetailView),
            DevExpress.ExpressApp.ListView     => nameof(DevExpress.ExpressApp.ListView),
            _                                  => null
        };
        // Only DetailView and ListView have matching node names in the model XML; other view types
        // stop here with a warning.
        if (viewType == null)
        {
            global::Elledex.Extensions.MessageAndExceptionsExtensions.ShowToastMsg($"Ansichtstyp '{View.GetType().Name}' wird nicht unterstützt.", Application, DevExpress.ExpressApp.InformationType.Warning);
            return;
        }

        string viewId = View.Id;
        // The user's model difference is looked up only in the "Win" context.
        string contextId = "Win"; // aktueller Kontext
        // Model differences store the user's Oid as text, which is compared with UserId below.
        string currentUserId = Application.CurrentUser.Oid.ToString();

        using var os = Application.CreateObjectSpace(typeof(ModelDifference));

        // Benutzer-Modell 
        var currentUserDiff = os.GetObjectsQuery<ModelDifference>()
                .FirstOrDefault(m => m.UserId == currentUserId && m.ContextId == contextId);

        var userAspect = currentUserDiff?.Aspects.FirstOrDefault(a => a.Name.IsEmptyOrWhiteSpace());
        if (userAspect == null || userAspect.Xml.IsEmptyOrWhiteSpace())
        {
            global::Elledex.Extensions.MessageAndExceptionsExtensions.ShowToastMsg($"Kein Benutzer-Modell für Ansicht '{viewId}' gefunden.", Application, DevExpress.ExpressApp.InformationType.Warning);
            return;
        }

        // View im Benutzer-Modell extrahieren
        var userXml = XDocument.Parse(userAspect.Xml);
        // Searches all descendants for the first element named like the view type whose Id equals
        // the view id.
        var userViewNode = userXml.Descendants().FirstOrDefault(x => x.Name.LocalName == viewType && x.Attribute("Id")?.Value == viewId);
        if (userViewNode == null)
        {
            global::Elledex.Extensions.MessageAndExceptionsExtensions.ShowToastMsg($"Ansicht '{viewId}' wurde im Benutzer-Modell nicht gefunden.", Application, DevExpress.ExpressApp.InformationType.Warning);
            return;
        }

        // Globale Einstellungen (UserId = nicht definiert = string.Empty)
        var globalDiff = os.GetObjectsQuery<ModelDifference>()
            .FirstOrDefault(m => string.IsNullOrEmpty(m.UserId));
        if (globalDiff == null)
        {
            global::Elledex.Extensions.MessageAndExceptionsExtensions.ShowToastMsg("Globale Einstellungen nicht gefunden.", Application, DevExpress.ExpressApp.InformationType.Warning);
            return;
        }

        var globalAspect = globalDiff.Aspects.FirstOrDefault(a => a.Name.IsEmptyOrWhiteSpace()); // null-Name bedeutet globale Einstellungen
        // Unlike restore, a push does not create a missing global aspect; it stops with a warning.
        if (globalAspect == null)
        {
            global::Elledex.Extensions.MessageAndExceptionsExtensions.ShowToastMsg("Globale Einstellungen nicht gefunden.", Application, DevExpress.ExpressApp.InformationType.Warning);
            return;
        }

        try
        {
            // The backup, merge and commit happen only when the global XML is not empty; otherwise
            // the method ends with no message.
            if (globalAspect.Xml.IsNotEmptyOrWhiteSpace())
            {
                // All changes are made in the OK callback after the user enters a backup name;
                // cancelling runs the empty callback and changes nothing.
                MiscellaneousExtensions.ShowInputPopup(Application, result =>
                    {
                        //Backup anlegen (UserId !== leer == Backup)
                        string backupId = $"{präfixAndContextID}-{(result?.IfEmpty("")?.Replace(" ", "-"))}-{DateTime.Now:yyyyMMdd_HHmmss}";
                        var backupDiffInfo = os.TypesInfo.FindTypeInfo(typeof(ModelDifference));
                        var backupDiff = (ModelDifference)os.CreateObject(backupDiffInfo.Type);
                        backupDiff.UserId = backupId;
                        // ContextId "Backup" sets the copy apart from the "Win" context used for
                        // user models.
                        backupDiff.ContextId = präfixAndContextID;

                        var backupAspectInfo = os.TypesInfo.FindTypeInfo(typeof(ModelDifferenceAspect));
                        var backupAspect = (ModelDifferenceAspect)os.CreateObject(backupAspectInfo.Type);
                        backupAspect.Name = null;
                        // The backup copies the global XML before the merge below changes it, so
                        // restoring it undoes this push.
                        backupAspect.Xml = globalAspect.Xml;
                        backupAspect.Owner = backupDiff;
                        os.SetModified(backupDiff);

                        // Alte Backups löschen, nur die letzten MaxBackups behalten
                        TryCleanupOldBackups(os);

                        var globalXml = XDocument.Parse(globalAspect.Xml.IsEmptyOrWhiteSpace() ? "<Application />" : globalAspect.Xml);
                        // View nodes are expected under a Views element below the root; it is
                        // created when missing.
                        var globalViews = globalXml.Root.Element("Views");
                        if (globalViews == null)
                        {
                            globalViews = new XElement("Views");
                            globalXml.Root.Add(globalViews);
                        }

                        // Only the Views subtree is searched, so a node with the same name and Id
                        // elsewhere in the global XML is not touched.
                        var existing = globalViews.Descendants().FirstOrDefault(x => x.Name.LocalName == viewType && x.Attribute("Id")?.Value == viewId);
                        if (existing == null)
                        {
                            // A view not yet present globally is copied whole; otherwise it is
                            // merged so that global settings the user's node lacks are kept.
                            globalViews.Add(XElement.Parse(userViewNode.ToString()));
                        }
                        else
                        {
                            MergeXElements(existing, userViewNode);
                        }

                        globalAspect.Xml = globalXml.ToString();

                        // A single commit saves the backup, any cleanup deletions and the updated
                        // global XML together.
                        os.CommitChanges();

                        global::Elledex.Extensions.MessageAndExceptionsExtensions.ShowToastMsg($"Ansicht '{viewId}' wurde erfolgreich ins globale Modell übernommen.", Application, DevExpress.ExpressApp.InformationType.Success);
                        global::Elledex.Extensions.MessageAndExceptionsExtensions.ShowToastMsg("Ein Neustart der Anwendung ist erforderlich, damit die Änderungen für alle Benutzer vollständig übernommen werden.", Application, DevExpress.ExpressApp.InformationType.Warning);
                        // Removing the user's own node lets the user see the published global
                        // version rather than their private copy.
                        ResetCurrentView();
                        // Set last, so a failure earlier in the callback does not block further
                        // attempts.
                        DeactivateActions();

                    }, () => { }, "Name der neuen Ansicht:", "Bitte geben Sie einen Namen für das Backups an");
            }
        }
        catch (Exception ex)
        {
            ex.Save();
        }
    }
    /// <summary>
    /// Removes the node for the current view from every model difference of the current user and
    /// commits through a separate object space.
    /// </summary>
    void ResetCurrentView()
    {
        // Prüfen, ob aktuelle View unterstützt wird
        string viewType = View switch
        {
            DevExpress.ExpressApp.DetailView => nameof(DevExpress.ExpressApp.DetailView),
            DevExpress.ExpressApp.ListView => nameof(DevExpress.ExpressApp.ListView),
            _ => null
        };
        if (viewType == null)
        {
            global::Elledex.Extensions.MessageAndExceptionsExtensions.ShowToastMsg($"Ansichtstyp '{View.GetType().Name}' wird nicht unterstützt.", Application, DevExpress.ExpressApp.InformationType.Warning);
            return;
        }
        string viewId = View.Id;
        string currentUserId = Application.CurrentUser.Oid.ToString();

        try
        {
            // Alle benutzerspezifischen ModelDifferences laden
            using var os = Application.CreateObjectSpace(typeof(ModelDifference));
            // Covers every model difference of the current user, in any context, not only "Win".
            var userModelDifferences = os.GetObjects<ModelDifference>()
                .Where(d => d.UserId == currentUserId && d.Aspects != null);
            bool changed = false;
            foreach (var diff in userModelDifferences)
            {
                // Aspekt mit Name == null (benutzerspezifische View)
                var aspect = diff.Aspects.FirstOrDefault(a => a.Name.IsEmptyOrWhiteSpace());
                if (aspect == null || aspect.Xml.IsEmptyOrWhiteSpace())
                {
                    continue;
                }

                XDocument xml;
                try
                {
                    // A difference whose XML cannot be parsed is logged and skipped; the others
                    // are still processed.
                    xml = XDocument.Parse(aspect.Xml);
                }
                catch (Exception ex)
                {
                    ex.Save();

                    continue;
                }

                var viewsNode = xml.Root?.Element("Views");
                if (viewsNode != null)
                {
                    // Benutzerspezifischen View-Knoten suchen und entfernen
                    var userViewNode = viewsNode.Descendants()
                        .OfType<XElement>()
                        .FirstOrDefault(x => x.Name.LocalName == viewType && (string)x.Attribute("Id") == viewId);
                    if (userViewNode != null)
                    {
                        // Only the first matching node in each difference is removed.
                        userViewNode.Remove();
                        aspect.Xml = xml.ToString();
                        os.SetModified(diff);
                        changed = true;
                    }
                }
            }
            // A single commit covers every changed difference; nothing is saved when no node was
            // found.
            if (changed)
            {
                os.CommitChanges();
                global::Elledex.Extensions.MessageAndExceptionsExtensions.ShowToastMsg(Application, "Ansicht wurde zurückgesetzt", DevExpress.ExpressApp.InformationType.Success);
            }
            else
            {
                global::Elledex.Extensions.MessageAndExceptionsExtensions.ShowToastMsg(Application, "Keine benutzerspezifische Ansicht zum Zurücksetzen gefunden.", DevExpress.ExpressApp.InformationType.Warning);
            }
        }
        catch (Exception exception)
        {
            exception.Save();
        }
    }
    /// <summary>Globales Flag, um einmal geänderte Einstellungen auf einem Hub zuzulassen (findet im selben Prozess statt)</summary>
    static bool restartRequiered = false;
    public SimpleAction PushAction;
    public SingleChoiceAction RestoreBackupAction;
}
