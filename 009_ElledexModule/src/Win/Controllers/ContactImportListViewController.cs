/*
 * Adds an Outlook import action to the contact list opened from the navigation root. The contacts
 * currently selected in Outlook are written to the database through a separate object space. The
 * user is then told how many were taken over, or that nothing was selected.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using Elledex.Extensions;
using Elledex.Mapi;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using System;
using System.Windows.Forms;

namespace Elledex.Module.Win.Controllers;

public class ContactImportListViewController : BusinessObjectListViewController<Contact>
{

    SimpleAction ImportFromOutlook;

    /// <summary>
    /// ContactImportListViewController Constructor
    /// </summary> 
    public ContactImportListViewController()
    {
        TargetViewNesting = Nesting.Root; // работает только со списком из корня навигации

        ImportFromOutlook = new SimpleAction(this, this.GetActionID("ImportFromOutlook"), (PredefinedCategory)19)
        {
            Caption = "Aus Outlook importieren",
            ImageName = "ContactImport",
            SelectionDependencyType = SelectionDependencyType.Independent,
            ToolTip = "Importiert die in Outlook markierten Kontakte."
        };
        ImportFromOutlook.Execute += ImportFromOutlook_Execute;
    }

    protected override void OnActivated()
    {
        base.OnActivated();
    }

    /// <summary>
    /// The count in the message covers updated and newly created contacts alike.
    /// </summary>
    async void ImportFromOutlook_Execute(object sender, SimpleActionExecuteEventArgs e)
    {
        var updated = await this.ImportFromOutlookToDb();
        if (updated == null)
            MessageBox.Show(@"Es wurde kein Outlook-Kontakt markiert.");
        else
            Application.ShowViewStrategy.ShowMessage($"Es wurden {updated.Count} Kontakte aus Outlook importiert.");
    }

    /// <summary>
    /// Takes the contacts selected in Outlook into the database (matching ones are updated, the
    /// others created) and refreshes the list. Null when no Outlook contact is selected.
    /// </summary>
    private async System.Threading.Tasks.Task<System.Collections.Generic.List<Contact>?> ImportFromOutlookToDb()
    {
        var dtos = await OutlookExtensions.GetOlContactListFromSelectionAsync();
        // A null result and an empty list both end as null, which the caller reports as no
        // selection.
        if (dtos == null || dtos.Count == 0)
            return null;

        // A separate object space commits the import on its own. Refreshing View.ObjectSpace
        // afterwards makes the list reload and show the stored contacts.
        using var os = Application.CreateObjectSpace(typeof(Contact));
        var imported = new System.Collections.Generic.List<Contact>();
        foreach (var dto in dtos)
            imported.Add(os.ImportContactDto(dto));
        os.CommitChanges();
        View.ObjectSpace.Refresh();
        return imported;
    }


}
