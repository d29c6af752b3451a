/*
 * Connects the DeepL Write support inherited from DeepLWriteViewControllerWin to the rich-text
 * "Text" item of an e-mail draft detail view. The text sent out is the editor control's current
 * text, passed through ToClearText. The result is written back to the draft's Text property. A
 * PopupMenuShowing handler is attached to the editor when its controls exist and removed on
 * deactivation.
 */
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Win.Controllers.BaseControllers;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Office.Win;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Office;
using DevExpress.XtraRichEdit;
using System.Windows.Forms;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Xpo;
using static DevExpress.ExpressApp.ReportsV2.ReportsModuleV2;
using Microsoft.Extensions.DependencyInjection;
using DevExpress.ExpressApp.TreeListEditors.Win;
using DevExpress.XtraReports.UI;

namespace Elledex.Module.Controllers;

/// <summary>
/// Client controller
/// </summary>
public class EmailDraftDocumentDeepLWriteDetailViewControllerWin : DeepLWriteViewControllerWin<EmailDraftDocument>
{
    public EmailDraftDocumentDeepLWriteDetailViewControllerWin() : base()
    {
        // Works only in detail views.
        TargetViewType = ViewType.DetailView;
    }

    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();
        if (View is DetailView detailView)
        {
            if (detailView.FindItem("Text") is RichTextPropertyEditor textEditor && textEditor.RichEditControl != null)
            {
                // Removing before adding keeps the handler attached only once if the controls are
                // created again.
                textEditor.RichEditControl.PopupMenuShowing -= RichEdit_PopupMenuShowing;
                textEditor.RichEditControl.PopupMenuShowing += RichEdit_PopupMenuShowing;
            }
        }
    }

    protected override void OnDeactivated()
    {
        if (View is DetailView detailView)
        {
            if (detailView.FindItem("Text") is RichTextPropertyEditor textEditor && textEditor.RichEditControl != null)
            {
                textEditor.RichEditControl.PopupMenuShowing -= RichEdit_PopupMenuShowing;
            }
        }
        base.OnDeactivated();
    }

    protected override string? GetCurrentTextForDeepl()
    {
        if (View is DetailView detailView)
        {
            if (detailView.FindItem("Text") is RichTextPropertyEditor textEditor && textEditor.Control is RichEditControl textEditControl)
            {
                // Reads the control's text rather than the stored property, so the content
                // currently shown in the editor is used.
                return textEditControl.Text.ToClearText();
            }
        }
        // Null when the item or its control isn't found.
        return null;
    }

    protected override void SetTextFromDeeplWhenResults(string? text)
    {
        // The result replaces the whole draft text; a null result sets Text to null.
        CurrentObject.Text = text;
    }
}
