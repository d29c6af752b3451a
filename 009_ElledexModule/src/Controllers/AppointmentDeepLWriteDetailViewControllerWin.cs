/*
 * Adds rephrase and translate entries to the context menus of the text editors in an Appointment
 * detail view, and tells the inherited DeepL logic which text to send and where to put the result.
 * Menu clicks run DeepLAction with the inherited RephraseItem or TranslateItem.
 * GetCurrentTextForDeepl reads the selection of the BillingText editor, or its whole text when
 * nothing is selected. SetTextFromDeeplWhenResults writes the result back over that selection or
 * over the whole text. Plain and rich text editors are handled separately, and the BillingText
 * property is set directly when no editor control exists.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Win.Controllers.BaseControllers;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Office.Win;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.ExpressApp.Utils;
using DevExpress.Utils.Menu;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.API.Native;
using System.Drawing;

namespace Elledex.Module.Controllers {
    public class AppointmentDeepLWriteDetailViewControllerWin : DeepLWriteViewControllerWin<Appointment> {
       
        public AppointmentDeepLWriteDetailViewControllerWin() : base() {
            // Limits the controller to detail views, because the menu hooks below need the view's
            // property editors.
            TargetViewType = ViewType.DetailView;
        }
        protected override void OnViewControlsCreated() {
            base.OnViewControlsCreated();

            //BillingText Editor
            if (View is DetailView detailView) {
                // Every StringPropertyEditor in the view gets the menu entries, not just
                // BillingText, but text is only ever read from and written to BillingText.
                foreach (var stringPropertyEditor in detailView.GetItems<StringPropertyEditor>()) {
                    var control = stringPropertyEditor.Control;
                    // The control is null until the editor has created it; such editors get no
                    // menu hook.
                    if (control != null) {
                        // BeforeShowMenu fires each time the context menu opens, so the items are
                        // checked before they are added.
                        control.Properties.BeforeShowMenu += (s, e) => {
                            try {
                                var menu = e.Menu;

                                // The new icons copy the size of the first existing item's image;
                                // an empty menu or an item without an image falls back to 16x16.
                                Size imageSizeToUse = Size.Empty;
                                if (menu.Items.Count > 0 && menu.Items[0].Image != null) {
                                    imageSizeToUse = menu.Items[0].Image.Size;
                                }
                                if (imageSizeToUse == Size.Empty) {
                                    imageSizeToUse = new Size(16, 16);
                                }

                                // If the menu already has an item with this caption, nothing is
                                // added, so opening the menu again never adds a second copy.
                                if (!menu.Items.OfType<DXMenuItem>().Any(i => i.Caption == RephraseItem.Caption)) {
                                    // new Bitmap(image, size) scales the registered image to the
                                    // size chosen above, so it matches the built-in items.
                                    menu.Items.Add(new DXMenuItem(RephraseItem.Caption, DeepLAction_DoRephrase, 
                                        new Bitmap(
                                            ImageLoader.Instance.GetImageInfo(RephraseItem.ImageName).Image, 
                                            imageSizeToUse)));
                                }
                                if (!menu.Items.OfType<DXMenuItem>().Any(i => i.Caption == TranslateItem.Caption)) {
                                    menu.Items.Add(new DXMenuItem(TranslateItem.Caption, DeepLAction_DoTranslate, 
                                        new Bitmap(
                                            ImageLoader.Instance.GetImageInfo(TranslateItem.ImageName).Image, 
                                            imageSizeToUse)));
                                }
                            } catch (Exception ex) {
                                // Any exception while building the menu goes to the Save extension
                                // and is not rethrown, so the menu still opens.
                                ex.Save();
                            }
                        };
                    }
                }

                // Same logic as the plain-text branch, but hooked to the rich edit control's
                // PopupMenuShowing event.
                foreach (var richTextPropertyEditor in detailView.GetItems<RichTextPropertyEditor>()) {
                    if(richTextPropertyEditor.RichEditControl != null) {
                        richTextPropertyEditor.RichEditControl.PopupMenuShowing += (s, e) => {
                            try {
                                var menu = e.Menu;

                                Size imageSizeToUse = Size.Empty;
                                if (menu.Items.Count > 0 && menu.Items[0].Image != null) {
                                    imageSizeToUse = menu.Items[0].Image.Size;
                                }
                                if (imageSizeToUse == Size.Empty) {
                                    imageSizeToUse = new Size(16, 16);
                                }

                                if (!menu.Items.OfType<DXMenuItem>().Any(i => i.Caption == RephraseItem.Caption)) {
                                    menu.Items.Add(new DXMenuItem(RephraseItem.Caption, DeepLAction_DoRephrase, 
                                        new Bitmap(
                                            ImageLoader.Instance.GetImageInfo(RephraseItem.ImageName).Image, 
                                            imageSizeToUse)));
                                }
                                if (!menu.Items.OfType<DXMenuItem>().Any(i => i.Caption == TranslateItem.Caption)) {
                                    menu.Items.Add(new DXMenuItem(TranslateItem.Caption, DeepLAction_DoTranslate, 
                                        new Bitmap(
                                            ImageLoader.Instance.GetImageInfo(TranslateItem.ImageName).Image, 
                                            imageSizeToUse)));
                                }
                            } catch (Exception ex) {
                                ex.Save();
                            }
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Both handlers ignore sender and args and pass the matching inherited item to
        /// DeepLAction.DoExecute.
        /// </summary>
        private void DeepLAction_DoRephrase(object sender, EventArgs e) {
            DeepLAction.DoExecute(RephraseItem);
        }
        private void DeepLAction_DoTranslate(object sender, EventArgs e) {
            DeepLAction.DoExecute(TranslateItem);
        }
        /// <summary>
        /// Tries the plain-text editor first, then the rich-text editor, and only then sets the
        /// property on CurrentObject; each editor branch returns early.
        /// </summary>
        protected override void SetTextFromDeeplWhenResults(string text) {
            if (View is DetailView detailView) {
                // FindItem plus the as-cast gives null when BillingText is missing or uses another
                // editor type, and the next check moves on.
                var control = (detailView.FindItem("BillingText") as StringPropertyEditor)?.Control;
                if (control != null) {
                    // A selection of only whitespace counts as no selection, so the whole text is
                    // replaced. Example: text "Hello world", selection start 6 length 5, result
                    // "there" gives "Hello there" with the caret at 11.
                    if (control.SelectedText.IsNotEmptyOrWhiteSpace()) {
                        int start = control.SelectionStart;
                        int length = control.SelectionLength;

                        // Ersetze den markierten Bereich:
                        control.Text = control.Text.Remove(start, length).Insert(start, text);

                        // Markierung entfernen und Cursor ans Ende des neuen Textes setzen:
                        control.SelectionStart = start + text.Length;
                        // A length of zero removes the highlight and leaves only the caret.
                        control.SelectionLength = 0;
                    } else {
                        // With no real selection, the result replaces the whole text and the caret
                        // moves to its end.
                        control.Text = text;
                        control.SelectionStart = control.Text.Length;
                        control.SelectionLength = 0;
                    }
                    return;
                }
                // Unlike the plain-text branch, this one tests the selection's length rather than
                // its text, so a selection of only spaces is still replaced.
                if (detailView.FindItem("BillingText") is RichTextPropertyEditor richTextPropertyEditor && richTextPropertyEditor.RichEditControl != null) {
                    DevExpress.XtraRichEdit.API.Native.Document doc = richTextPropertyEditor.RichEditControl.Document;
                    if (doc.Selection.IsNotNull() && doc.Selection.Length > 0) {
                        // BeginUpdate/EndUpdate groups the edit into one redraw; EndUpdate sits in
                        // finally so the document is unlocked even when Replace throws.
                        doc.BeginUpdate();
                        try {
                            doc.Replace(doc.Selection, text);
                            // The caret goes to the end of doc.Selection as it stands after the
                            // replace.
                            DocumentPosition newEnd = doc.Selection.End;
                            doc.CaretPosition = newEnd;
                        } finally {
                            doc.EndUpdate();
                        }
                    } else {
                        doc.BeginUpdate();
                        try {
                            // Deleting the whole range and then inserting at its start swaps the
                            // entire document content for the result.
                            doc.Delete(doc.Range);
                            doc.InsertText(doc.Range.Start, text);
                            doc.CaretPosition = doc.Range.End; // Cursor ans Ende setzen
                        } finally {
                            doc.EndUpdate();
                        }
                    }
                    return;
                }
            }
            // Reached when the view is not a detail view or neither editor has a control; the
            // value then goes straight to the business object.
            CurrentObject.BillingText = text;
        }

        /// <summary>
        /// Returns the selected text if it holds anything other than whitespace, otherwise the full
        /// text, passed through ToClearText in both cases; returns null when no BillingText editor
        /// control exists.
        /// </summary>
        protected override string GetCurrentTextForDeepl() {
            if (View is DetailView detailView) {
                if (detailView.FindItem("BillingText") is StringPropertyEditor stringPropertyEditor) {
                    var control = stringPropertyEditor.Control;
                    if (control != null) {
                        string selectedText = control.SelectedText;
                        if (selectedText.IsNotEmptyOrWhiteSpace()) {
                            return control.SelectedText.ToClearText();
                        } else {
                            return control.Text.ToClearText();
                        }
                    }
                } else if (detailView.FindItem("BillingText") is RichTextPropertyEditor richTextPropertyEditor) {
                    if (richTextPropertyEditor.RichEditControl != null) {
                        RichEditControl control = richTextPropertyEditor.RichEditControl;
                        // An empty selection gives an empty string here, so the branch below
                        // returns the whole text.
                        string selectedText = control.Document.GetText(control.Document.Selection);
                        if (selectedText.IsNotEmptyOrWhiteSpace()) {
                            return selectedText.ToClearText();
                        } else {
                            return control.Text.ToClearText();
                        }
                    }
                }
            }
            return null;
        }
    }
}
