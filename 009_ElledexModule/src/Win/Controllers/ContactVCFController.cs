/*
 * Adds an action, enabled for exactly one selected Contact, that turns the contact into a
 * ContactDto and hands it to OutlookExtensions.ForwardAsVCF to open a mail with the contact as a
 * vCard attachment.
 */
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using DevExpress.XtraRichEdit.Model;
using Elledex.Extensions;
using Elledex.Mail;
using Elledex.Mapi;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers;

public class ContactVCFController : BusinessObjectViewController<Contact>
{
    private SimpleAction ExportAsVCF;

    public ContactVCFController()
    {
        ExportAsVCF = new SimpleAction(this, this.GetActionID(nameof(ExportAsVCF)), PredefinedCategory.ObjectsCreation)
        {
            Caption = "Als VCF weiterleiten",
            ImageName = "glyph_mail",
            SelectionDependencyType = SelectionDependencyType.RequireSingleObject,
            ToolTip = "Öffnet eine E-Mail mit dem Kontakt als VCF-Anhang."
        };
        ExportAsVCF.Execute += ExportAsVCF_Execute;
    }

    private void ExportAsVCF_Execute(object sender, SimpleActionExecuteEventArgs e)
    {
        // A null result, or a result of another type, ends the action without opening a mail.
        if (CurrentObject.GetContactDTO() is not ContactDto dto) return;
        OutlookExtensions.ForwardAsVCF(dto);
    }
}
