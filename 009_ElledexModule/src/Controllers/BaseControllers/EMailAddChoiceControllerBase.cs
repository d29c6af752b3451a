/*
 * Adds a To/CC/BCC choice action to root list views that writes the e-mail addresses of the
 * selected rows into the mail currently open in Outlook. The constructor builds the action and its
 * three items. On execute, each selected object is mapped to a contact, and contacts without a
 * first address are dropped. The remaining addresses are joined and passed, with the chosen
 * address type, to the Outlook helper. Derived classes fix the object type the list shows.
 */
namespace Elledex.Module.Controllers.BaseControllers;


using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Xpo;

using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers;

using Mapi = Elledex.Mapi;

public abstract class EMailAddChoiceControllerBase<TObjectType> : BusinessObjectListViewController<TObjectType> where TObjectType : XPBaseObject
{
    /// <summary>
    /// The first argument is the caption shown in the menu and the second is the Data value the
    /// execute handler switches on, so the caption "An" still routes to the "To" case.
    /// </summary>
    private readonly DevExpress.ExpressApp.Actions.ChoiceActionItem ToItem = new("An", "To");
    private readonly DevExpress.ExpressApp.Actions.ChoiceActionItem CcItem = new("Cc", "CC");
    private readonly DevExpress.ExpressApp.Actions.ChoiceActionItem BccItem = new("Bcc", "BCC");
    private readonly DevExpress.ExpressApp.Actions.SingleChoiceAction AddMailAddressesAction;

    public EMailAddChoiceControllerBase()
    {
        this.TargetViewNesting = DevExpress.ExpressApp.Nesting.Root;
        AddMailAddressesAction = new DevExpress.ExpressApp.Actions.SingleChoiceAction(this, this.GetActionID(nameof(AddMailAddressesAction)), DevExpress.Persistent.Base.PredefinedCategory.ObjectsCreation);
        AddMailAddressesAction.Caption = "Mail-Adressen hinzufügen";
        AddMailAddressesAction.ImageName = "ShowMailMergeContacts";
        AddMailAddressesAction.ItemType = SingleChoiceActionItemType.ItemIsOperation;
        // In XAF this enables the action once at least one object is selected, not only when
        // several are.
        AddMailAddressesAction.SelectionDependencyType = DevExpress.ExpressApp.Actions.SelectionDependencyType.RequireMultipleObjects;
        AddMailAddressesAction.ToolTip = "Fügt die E-Mailadressen zu einer geöffneten E-Mail hinzu.\nBitte zuerst die Mail in Outlook öffnen,\ndann die gewünschten Elemente markieren und anschließend die Aktion ausführen.";
        AddMailAddressesAction.Items.Add(ToItem);
        AddMailAddressesAction.Items.Add(CcItem);
        AddMailAddressesAction.Items.Add(BccItem);

        AddMailAddressesAction.Execute += AddMailAddressesAction_Execute;
    }

    private void AddMailAddressesAction_Execute(object sender, SingleChoiceActionExecuteEventArgs e)
    {
        // Contacts, category links and tasks all resolve to a contact; any other type, or a link
        // or task without one, yields null and is filtered out together with contacts whose
        // Email1Address is blank.
        var selectedEmailAddresses =
            SelectedObjects
            .Select(obj =>
            {
                if (obj is Contact c) return c;
                if (obj is CategoryToContactLink cc) return cc.Contact;
                if (obj is CategoryToTaskLink ct) return ct.Task?.Contact;
                if (obj is Task t) return t.Contact;
                return null;
            })
            .Where(c => c != null && !string.IsNullOrWhiteSpace(c.Email1Address))
            .ToList();


        // With no usable address left, Outlook is not called at all.
        if (!selectedEmailAddresses.Any())
        {
            return;
        }

        // Example: rows giving addresses A and B plus a task with no contact produce "A;B".
        var emailAddresses = string.Join(";", selectedEmailAddresses.Select(c => c.Email1Address));

        // Matches the Data strings set on the three items; an item with any other data falls
        // through and nothing is sent.
        switch (e.SelectedChoiceActionItem.Data as string)
        {
            case "To":
                Mapi.OutlookExtensions.SetOrAddAddressIntoActiveMail(emailAddresses, Mapi.OutlookExtensions.MailAddressType.To);
                break;
            case "CC":
                Mapi.OutlookExtensions.SetOrAddAddressIntoActiveMail(emailAddresses, Mapi.OutlookExtensions.MailAddressType.Cc);
                break;
            case "BCC":
                Mapi.OutlookExtensions.SetOrAddAddressIntoActiveMail(emailAddresses, Mapi.OutlookExtensions.MailAddressType.Bcc);
                break;
        }
    }
}
