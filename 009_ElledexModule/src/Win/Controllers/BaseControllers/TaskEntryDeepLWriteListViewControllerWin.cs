/*
 * Adapts the DeepL write controller to TaskEntry list views. Text is offered to DeepL only while a
 * rich text editor is open in the grid, and the result replaces the current entry's Text. Each
 * time the grid shows an editor, the rich edit control inside it gets the popup menu handler.
 */
using System;
using System.Reflection;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraRichEdit;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers;
using Elledex.Module.Win.Preview;

namespace Elledex.Module.Win.Controllers.BaseControllers {
    public class TaskEntryDeepLWriteListViewControllerWin : DeepLWriteViewControllerWin<TaskEntry> {
        public TaskEntryDeepLWriteListViewControllerWin()
            : base() {
            TargetViewType = ViewType.ListView;
        }

        protected override void OnViewControlsCreated() {
            base.OnViewControlsCreated();
            if( View is ListView listView && listView.Editor is GridListEditor gridListEditor ) {
                // The grid exists only once view controls are created. OnDeactivated removes the
                // same handler.
                gridListEditor.GridView?.ShownEditor += GridView_ShownEditor;
            }
        }

        protected override void OnDeactivated() {
            if( View is ListView listView && listView.Editor is GridListEditor gridListEditor ) {
                gridListEditor.GridView?.ShownEditor -= GridView_ShownEditor;
            }
            base.OnDeactivated();
        }

        void GridView_ShownEditor(object sender, EventArgs e) {
            try {
                if( sender is GridView view && view.ActiveEditor is RichTextEdit editor ) {
                    // Reads the non-public "innerControl" field through reflection. If the field
                    // is not found, nothing is hooked.
                    var field = typeof(RichTextEdit).GetField("innerControl", BindingFlags.NonPublic | BindingFlags.Instance);
                    if( field?.GetValue(editor) is RichEditControl richEdit ) {
                        // Removing the handler before adding it keeps it to a single subscription
                        // when the same editor is shown again.
                        richEdit.PopupMenuShowing -= RichEdit_PopupMenuShowing;
                        richEdit.PopupMenuShowing += RichEdit_PopupMenuShowing;
                    }
                }
            }
            catch( Exception ex ) {
                // Any exception is passed to ex.Save() and does not leave the grid event.
                ex.Save();
            }
        }

        protected override string GetCurrentTextForDeepl() {
            if( View is ListView listView && listView.Editor is GridListEditor gridListEditor ) {
                if( gridListEditor.GridView.ActiveEditor is RichTextEdit ) {
                    // Returns null when the text matches "outlook:" under ContainsEquivalenceTo.
                    // Otherwise it returns the text after ToClearText.
                    return CurrentObject.Text.ContainsEquivalenceTo("outlook:") ? null : CurrentObject.Text.ToClearText();
                }
            }
            return null;
        }

        protected override void SetTextFromDeeplWhenResults(string text) {
            // The DeepL result replaces the entry's whole Text.
            CurrentObject.Text = text;
        }
    }
}
