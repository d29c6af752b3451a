/*
 * Adds Ctrl+1 and Ctrl+2 shortcuts to the rephrase and translate items of the base DeepL
 * controller. It also adds Undo, Rephrase and Translate entries to a RichEditControl's context
 * menu. Each new menu entry works on the control that raised the event. The menu entries appear
 * only when RichEdit_PopupMenuShowing is attached as a handler for a control's PopupMenuShowing
 * event.
 */
using System.Windows.Forms;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Utils.Menu;
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.Menu;

using Elledex.Module.Controllers;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers.BaseControllers;

public abstract class DeepLWriteViewControllerWin<TObjectType> : DeepLWriteControllerBase<TObjectType> where TObjectType : DevExpress.Xpo.XPBaseObject
{
    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();

        // Shortcuts are set only once view controls exist, because the items come from the base
        // class.
        this.RephraseItem.Shortcut = Shortcut.Ctrl1.ToString();
        this.TranslateItem.Shortcut = Shortcut.Ctrl2.ToString();
    }
    public void RichEdit_PopupMenuShowing(object sender, PopupMenuShowingEventArgs e)
    {
        var richEC = sender as RichEditControl;
        // Entries are added only to the default and spell-check menus, and only while DeepLAction
        // is both active and enabled.
        if ((e.MenuType == RichEditMenuType.Default || e.MenuType == RichEditMenuType.LiveSpell) && (bool)DeepLAction.Active && (bool)DeepLAction.Enabled)
        {
            var rephraseItem = new DXMenuItem(this.RephraseItem.Caption);
            var translateItem = new DXMenuItem(this.TranslateItem.Caption);
            var undoItem = new DXMenuItem("Rückgängig");
            
            
            rephraseItem.ImageOptions.ImageUri = this.RephraseItem.ImageName;
            // Shortcuts are stored as strings, so they are parsed back to the enum. A string that
            // fails to parse leaves the menu item without a shortcut.
            if (Enum.TryParse<Shortcut>(this.RephraseItem.Shortcut, out var shortcut))
            {
                rephraseItem.Shortcut = shortcut;
            }

            translateItem.ImageOptions.ImageUri = this.TranslateItem.ImageName;
            if (Enum.TryParse<Shortcut>(this.TranslateItem.Shortcut, out var shortcut2))
            {
                translateItem.Shortcut = shortcut2;
            }

            undoItem.ImageOptions.ImageUri = "Undo";
            undoItem.Shortcut = Shortcut.CtrlZ;
            
            rephraseItem.Click += async (s, args) => 
            {
                // Uses the selected text, falling back to the whole document text when GetText
                // yields null. The result replaces the current selection.
                var textToRephrase = richEC?.Document.GetText(richEC.Document.Selection)  ?? richEC?.Document.Text;
                var result = await RephraseTextAsync(textToRephrase);
                richEC?.Document.Replace(richEC.Document.Selection, result);
            };

            translateItem.Click += async (s, args) => 
            {
                var textToTranslate = richEC?.Document.GetText(richEC.Document.Selection)  ?? richEC?.Document.Text;
                var result = await TranslateTextAsync(textToTranslate);
                richEC?.Document.Replace(richEC.Document.Selection, result);
            };

            undoItem.Click += (s, args) => richEC?.Undo();

            // BeginGroup draws separators, putting Undo in one group and the two DeepL entries in
            // the next.
            undoItem.BeginGroup = true;
            e.Menu.Items.Add(undoItem);

            rephraseItem.BeginGroup = true;
            e.Menu.Items.Add(rephraseItem);
            e.Menu.Items.Add(translateItem);
        }
    }
}
