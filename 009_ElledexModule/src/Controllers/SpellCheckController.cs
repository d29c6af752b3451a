/*
 * Attaches a German spell checker to editors whose model node enables spell checking for the
 * current view kind, unless the global configuration disables it. In detail views each enabled
 * property editor is wired as soon as its control exists. In list views the grid's in-place editor
 * is wired each time one is shown for an enabled column. Rich edit controls get the checker, its
 * menu and an F7 command. Plain BaseEdits get the menu, Enter and F7 handlers and an immediate
 * silent check, and a shared timer raises idle events so underlines repaint. Each subscription is
 * recorded so that OnDeactivated can remove it and dispose the checker.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Office.Win;
using DevExpress.Xpo;
using DevExpress.Xpo.Logger;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.Commands;
using DevExpress.XtraRichEdit.SpellChecker;
using DevExpress.XtraSpellChecker;
using DevExpress.XtraSpellChecker.Native;
using Elledex.Extensions;
using Elledex.Module.Attributes;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Controllers;
using Elledex.Module.Model;
using Elledex.Module.Win.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ListView = DevExpress.ExpressApp.ListView;

namespace Elledex.Module.Controllers
{
    public class SpellCheckController : ViewController
    {
        /// <summary>
        /// Static, so the Hunspell dictionary is loaded at most once per process and then added to
        /// the checker of every controller instance.
        /// </summary>
        private static HunspellDictionary? hunspellDictionary;
        /// <summary>
        /// Static and filled once, from the CustomDictionaryWord objects that the first
        /// checker-building view reads. Every later checker reuses the same instance.
        /// </summary>
        private static SpellCheckerCustomDictionary? customDict;
        private SpellChecker? spellChecker;
        /// <summary>
        /// Created on the first plain-edit attach and disposed by StopIdleTimer. StartIdleTimer
        /// never creates a second one while this field is set.
        /// </summary>
        private ControlBoundTimer? idleTimer;
        /// <summary>
        /// The edit most recently passed to CheckPlainEdit. While it is not disposed,
        /// CheckWithoutFocus and Edit_HandleCreated skip their unfocused checks.
        /// </summary>
        private BaseEdit? checkedEdit;
        /// <summary>
        /// Editors still waiting for ControlCreated; OnDeactivated unsubscribes and clears them, as
        /// it does with the three lists below.
        /// </summary>
        private readonly List<ViewItem> observedItems = [];
        private readonly List<BaseEdit> observedEdits = [];
        /// <summary>
        /// Set to five seconds after each CheckPlainEdit. Until then the idle loop keeps raising
        /// idle and repainting the checked edit.
        /// </summary>
        private DateTime idleUntil;
        private readonly List<Control> observedKeyControls = [];
        private readonly List<BaseEdit> observedHandleEdits = [];

        public SpellCheckController() : base()
        {
        }

        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();
            try
            {
                // Returning here subscribes nothing, so OnDeactivated later works on empty lists.
                if (Module.BusinessObjects.Config.GlobalConfig.Instance.DisableSpellchecker)
                    return;

                if (View is DetailView dv)
                {
                    // Removing before adding leaves exactly one handler if controls are created
                    // more than once for the same view.
                    dv.CurrentObjectChanged -= View_CurrentObjectChanged;
                    dv.CurrentObjectChanged += View_CurrentObjectChanged;
                    foreach (var editor in dv.GetItems<PropertyEditor>().Where(e => IsEnabled(e.Model, SpellCheckViews.DetailView)))
                    {
                        // Editors without a control yet are attached later by
                        // Editor_ControlCreated and recorded so that the handler can be removed.
                        if (GetControl(editor) != null)
                            AttachToEditor(editor);
                        else
                        {
                            editor.ControlCreated += Editor_ControlCreated;
                            observedItems.Add(editor);
                        }
                    }
                }
                else if (View is ListView lv)
                {
                    // The grid is hooked only if at least one column enables ListView checking;
                    // the per-column test happens again in GridView_ShownEditor.
                    if (lv.Model.Columns.Any(c => IsEnabled(c, SpellCheckViews.ListView)
                    )
                    )
                    {
                        if (lv.TryGetGridView() is not GridView gv) return;
                        gv.ShownEditor += GridView_ShownEditor;
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Save();
            }
        }

        protected override void OnDeactivated()
        {
            try
            {
                if (View is ListView lv && lv.TryGetGridView() is GridView gv)
                    gv.ShownEditor -= GridView_ShownEditor;

                foreach (var item in observedItems)
                    item.ControlCreated -= Editor_ControlCreated;
                observedItems.Clear();

                foreach (var edit in observedEdits)
                    edit.Enter -= Edit_Enter;
                observedEdits.Clear();

                foreach (var ctl in observedKeyControls)
                    ctl.KeyDown -= Control_KeyDown;
                observedKeyControls.Clear();

                foreach (var edit in observedHandleEdits)
                    edit.HandleCreated -= Edit_HandleCreated;
                observedHandleEdits.Clear();

                // Detaches the object-change handler that OnViewControlsCreated added for detail
                // views.
                View?.CurrentObjectChanged -= View_CurrentObjectChanged;

                if (checkedEdit != null)
                    checkedEdit = null;

                StopIdleTimer();
                // The handler is removed before disposal and the field is cleared, so the next
                // activation builds a fresh checker through EnsureSpellChecker.
                spellChecker?.WordAdded -= SpellChecker_WordAdded;
                spellChecker?.Dispose();
                spellChecker = null;
            }
            catch (Exception ex)
            {
                ex.Save();
            }
            base.OnDeactivated();
        }

        #region static helpers

        /// <summary>
        /// True only when the node implements the spell-check model extension and its flags include
        /// the requested view. A value that holds both DetailView and ListView enables both kinds.
        /// </summary>
        private static bool IsEnabled(IModelNode? model, SpellCheckViews view)
        {
            if (model is not IModelSpellCheckExtension spellModel)
                return false;
            return spellModel.SpellCheck.HasFlag(view);
        }

        #endregion // static helpers

        #region attach before ControlCreated (spell-after-save flow)

        /// <summary>
        /// Rich text editors expose their RichEditControl; any other editor returns its Control
        /// only when that is a WinForms control, otherwise null.
        /// </summary>
        private static Control? GetControl(PropertyEditor editor)
        {
            if (editor is RichTextPropertyEditor w)
                return w.RichEditControl;

            return editor.Control as Control;
        }

        private void Editor_ControlCreated(object? sender, EventArgs e)
        {
            try
            {
                if (sender is PropertyEditor editor)
                {
                    AttachToEditor(editor);
                }
            }
            catch (Exception ex)
            {
                ex.Save();
            }
        }

        /// <summary>
        /// Controls that are neither a RichEditControl nor a BaseEdit are left untouched.
        /// </summary>
        private void AttachToEditor(PropertyEditor editor)
        {
            var checker = EnsureSpellChecker();
            if (checker == null)
                return;

            var ctrl = GetControl(editor);

            // rtc
            if (ctrl is RichEditControl rtc)
            {
                rtc.SpellChecker = checker;
                checker.SetShowSpellCheckMenu(rtc, true);
                SetupRichEditShortcut(rtc);
                return;
            }

            // plain editors (textbox, memo, calc Edit etc.)
            if (ctrl is BaseEdit edit)
            {
                AttachToPlainEdit(checker, edit);
                return;
            }
        }

        private void AttachToPlainEdit(SpellChecker checker, BaseEdit edit)
        {
            // Registers SimpleTextEditTextController for this editor class in the global manager
            // once, so the checker can read and mark text in it.
            if (!SpellCheckTextControllersManager.Default.IsClassRegistered(edit.GetType()))
                SpellCheckTextControllersManager.Default.RegisterClass(edit.GetType(), typeof(SimpleTextEditTextController));

            checker.SetShowSpellCheckMenu(edit, true);
            // Removing before adding keeps a single Enter handler if the same edit is attached
            // again.
            edit.Enter -= Edit_Enter;
            edit.Enter += Edit_Enter;
            if (!observedEdits.Contains(edit))
                observedEdits.Add(edit);
            ObserveKeys(edit);
            StartIdleTimer();

            // cross-tick: view built during save focuses the first editor in the soon view
            if (edit.ContainsFocus)
            {
                CheckPlainEdit(checker, edit);
                return;
            }

            // In list views an unfocused grid editor is not checked here; it is checked when it
            // gets focus.
            if (View is DetailView)
            {
                CheckWithoutFocus(checker, edit);
            }
        }

        // detail view focus enters window in next tick by save
        private void CheckWithoutFocus(SpellChecker checker, BaseEdit edit)
        {
            if (checkedEdit is { IsDisposed: false })
                return; // already checked via new view's focus

            // Without a window handle the edit cannot be checked yet, so the check is deferred to
            // Edit_HandleCreated.
            if (!edit.IsHandleCreated)
            {
                edit.HandleCreated -= Edit_HandleCreated;
                edit.HandleCreated += Edit_HandleCreated;
                if (!observedHandleEdits.Contains(edit))
                    observedHandleEdits.Add(edit);
                return;
            }

            CheckPlainEdit(checker, edit);
        }

        private void Edit_HandleCreated(object? sender, EventArgs e)
        {
            try
            {
                if (sender is BaseEdit edit)
                {
                    // Checks only while no observed edit has focus and no live edit has been
                    // checked. This gives the first edit whose handle appears the single unfocused
                    // check. CheckPlainEdit returns at once if the checker field is null.
                    if (!observedEdits.Any(o => o.ContainsFocus) && (checkedEdit is null || checkedEdit.IsDisposed))
                    {
                        CheckPlainEdit(spellChecker, edit);
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Save();
            }
        }

        #endregion // attach before ControlCreated (spell-after-save flow)

        #region shared spell-check for plain edits

        // view closed before focus left editor
        private void View_CurrentObjectChanged(object? sender, EventArgs e)
        {
            try
            {
                // Re-checks the last checked edit when the current object changes, provided it
                // still exists and does not have focus.
                if (checkedEdit is { IsDisposed: false } && !checkedEdit.ContainsFocus)
                    CheckPlainEdit(spellChecker, checkedEdit);
            }
            catch (Exception ex)
            {
                ex.Save();
            }
        }

        /// <summary>
        /// Runs a silent check by turning off the spelling form just for the Check call. The
        /// finally block restores the flag even if Check throws. The edit is then recorded, and the
        /// idle window runs until five seconds after this call.
        /// </summary>
        private void CheckPlainEdit(SpellChecker? checker, BaseEdit edit)
        {
            if (checker == null)
                return;

            var cayt = checker.CheckAsYouTypeOptions;
            bool showUi = cayt.ShowSpellCheckForm;
            cayt.ShowSpellCheckForm = false;
            try { checker.Check(edit); }
            finally { cayt.ShowSpellCheckForm = showUi; }

            checkedEdit = edit;
            idleUntil = DateTime.UtcNow.AddSeconds(5);
        }

        #endregion // shared spell-check for plain edits

        #region shared F7 shortcut

        // watch in editor before user touches spelling automatically
        private static void SetupRichEditShortcut(RichEditControl richEdit)
        {
            var manager = SpellCheckTextControllersManager.Default;
            if (!manager.IsClassRegistered(richEdit.GetType()))
                manager.RegisterClass(richEdit.GetType(), typeof(RichEditSpellCheckController));

            // Binds plain F7 to the rich edit's own CheckSpelling command, so rich edits need no
            // KeyDown handler.
            richEdit.AssignShortcutKeyToCommand(Keys.None | Keys.F7, Keys.None, RichEditCommandId.CheckSpelling);
        }

        private void ObserveKeys(Control control)
        {
            control.KeyDown -= Control_KeyDown;
            control.KeyDown += Control_KeyDown;
            if (!observedKeyControls.Contains(control))
                observedKeyControls.Add(control);
        }

        private void Control_KeyDown(object? sender, KeyEventArgs e)
        {
            try
            {
                // Reacts only to F7 without Shift, Ctrl or Alt, and only once a checker exists.
                if (e.KeyCode != Keys.F7 || e.Modifiers != 0 || spellChecker == null)
                    return;

                if (sender is not Control ctrl)
                    return;

                // Marks the key as consumed so the editor itself does not process F7.
                e.Handled = true;
                e.SuppressKeyPress = true;

                if (ctrl is BaseEdit edit)
                {
                    var cayt = spellChecker.CheckAsYouTypeOptions;
                    bool showUi = cayt.ShowSpellCheckForm;
                    // Unlike CheckPlainEdit, this call shows the spelling form. The silent
                    // CheckPlainEdit that follows records the edit and reopens the five-second
                    // idle window.
                    cayt.ShowSpellCheckForm = true;
                    try { spellChecker.Check(edit); }
                    finally { cayt.ShowSpellCheckForm = showUi; }
                    CheckPlainEdit(spellChecker, edit);
                }
            }
            catch (Exception ex)
            {
                ex.Save();
            }
        }

        #endregion // shared F7 shortcut

        #region idle loop to flip border color if busy editing

        private void StartIdleTimer()
        {
            // At most one timer exists. If the view's control is not a WinForms Control, no timer
            // is created and nothing raises idle.
            if (idleTimer != null || View?.Control is not Control viewCtrl)
                return;

            idleTimer = new ControlBoundTimer(viewCtrl, 300, RaiseIdleWhileEditing);
            idleTimer.Start();
        }

        private void RaiseIdleWhileEditing()
        {
            // Idle is raised while any observed edit has focus or while the window from the last
            // check is still open.
            bool inWindow = DateTime.UtcNow < idleUntil;

            if (observedEdits.Any(edit => edit.ContainsFocus) || inWindow)
            {
                System.Windows.Forms.Application.RaiseIdle(EventArgs.Empty);   // the SpellChecker painting machinery only fires on idle
            }

            // don't wait until change/close
            if (inWindow && checkedEdit is { IsDisposed: false, IsHandleCreated: true } edit && !edit.ContainsFocus)
            {
                checkedEdit.Invalidate();
            }
        }
        #endregion // idle loop to flip border color if busy editing

        #region stop

        private void StopIdleTimer()
        {
            // Clearing the field lets StartIdleTimer create a new timer later.
            idleTimer?.Dispose();
            idleTimer = null;
        }

        #endregion // Stop

        #region plain editors (BaseEdit)
        private void Edit_Enter(object? sender, EventArgs e)
        {
            try
            {
                // Every time a plain edit gains focus it is checked silently, which also renews
                // the five-second idle window.
                if (sender is BaseEdit edit)
                    CheckPlainEdit(spellChecker, edit);
            }
            catch (Exception ex)
            {
                ex.Save();
            }
        }
        #endregion // plain editors (BaseEdit)

        #region grid cells that are memo, text or similar (RichTextEdit)

        private void GridView_ShownEditor(object? sender, EventArgs e)
        {
            try
            {

                // ensure the right spell check settings for this column
                if (sender is not GridView gv || !IsColumnEnabled(gv.FocusedColumn))
                    return;


                if (gv.ActiveEditor is DevExpress.XtraEditors.RichTextEdit memo)
                {
                    // A RichTextEdit cell keeps its RichEditControl in the non-public field
                    // "innerControl", which is read through reflection. If that field or value is
                    // absent, the cell gets no checker.
                    var innerField = memo.GetType().GetField("innerControl",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    var inner = innerField?.GetValue(memo) as RichEditControl;

                    if (inner != null)
                        inner.SpellChecker = EnsureSpellChecker();

                    if (inner != null)
                        SetupRichEditShortcut(inner);
                }
                else if (gv.ActiveEditor is BaseEdit edit)
                {
                    // Other grid editors take the same path as detail editors, including the key
                    // handler and the idle timer.
                    AttachToPlainEdit(EnsureSpellChecker()!, edit);
                }
            }
            catch (Exception ex)
            {
                ex.Save();
            }
        }

        private bool IsColumnEnabled(DevExpress.XtraGrid.Columns.GridColumn? column)
        {
            if (column == null || View is not ListView lv)
                return false;

            // The grid column is matched to the model column whose PropertyName equals its
            // FieldName, and the first match decides.
            var memberColModel = lv.Model.Columns.FirstOrDefault(c => c.PropertyName == column.FieldName);
            return (memberColModel != null && IsEnabled(memberColModel, SpellCheckViews.ListView));
        }

        #endregion // grid cells that are memo, text or similar (RichTextEdit)

        #region spell checker


        /// <summary>
        /// Builds the checker lazily, at most once per activation. It is configured for as-you-type
        /// checking with the de-DE culture and load-on-demand, and it flags mixed-case words while
        /// ignoring repeated words.
        /// </summary>
        private SpellChecker? EnsureSpellChecker()
        {
            if (spellChecker != null)
                return spellChecker;

            spellChecker = new SpellChecker
            {
                SpellCheckMode = SpellCheckMode.AsYouType,
                Culture = new System.Globalization.CultureInfo("de-DE"),
                LoadOnDemand = true,
            };

            var appDir = AppDomain.CurrentDomain.BaseDirectory;
            // Both dictionary files are looked up under the application base directory. If either
            // is missing, no Hunspell dictionary is added and only the custom dictionary is used.
            string dic = Path.Combine(appDir, @"Ressources\SpellChecker", "de_DE.dic");
            string aff = Path.Combine(appDir, @"Ressources\SpellChecker", "de_DE.aff");

            spellChecker.OptionsSpelling.IgnoreMixedCaseWords = DevExpress.Utils.DefaultBoolean.False;
            spellChecker.OptionsSpelling.IgnoreRepeatedWords = DevExpress.Utils.DefaultBoolean.True;

            // Loaded only by the first call that finds both files; later checkers reuse the loaded
            // instance.
            if (hunspellDictionary == null && File.Exists(dic) && File.Exists(aff))
            {
                hunspellDictionary = new HunspellDictionary
                {
                    Culture = new System.Globalization.CultureInfo("de-DE"),
                    DictionaryPath = dic,
                    GrammarPath = aff
                };
                hunspellDictionary.Load();
            }

            if (hunspellDictionary != null)
                spellChecker.Dictionaries.Add(hunspellDictionary);


            InitCustomDictionary();
            return spellChecker;
        }

        private void InitCustomDictionary()
        {
            if (customDict == null)
            {
                customDict = new SpellCheckerCustomDictionary();
                // Case-sensitive, so a stored word matches only in the same capitalization.
                customDict.CaseSensitive = true;
                var ll = EnumerableExtensions.Select(ObjectSpace.GetObjects<CustomDictionaryWord>(), w => w.Word, true).ToArray();
                customDict.AddWords(ll);
            }

            if (customDict != null)
            {
                spellChecker?.Dictionaries.Add(customDict);
                // Subscribed once per new checker; OnDeactivated removes it before disposing the
                // checker.
                spellChecker!.WordAdded += SpellChecker_WordAdded;
            }
        }

        private void SpellChecker_WordAdded(object? sender, WordAddedEventArgs e)
        {
            try
            {
                // Uses a separate object space so that saving the word does not commit pending
                // changes of the current view.
                using var os = Application.CreateObjectSpace(typeof(CustomDictionaryWord));
                // A word already stored with exactly the same text is skipped, so no duplicate
                // rows are created.
                if (os.GetObjectsQuery<CustomDictionaryWord>().Any(w => w.Word == e.Word))
                    return;

                var w = os.CreateObject<CustomDictionaryWord>();
                w.Word = e.Word;
                os.CommitChanges();
            }
            catch (Exception ex)
            {
                ex.Save();
            }
        }
        #endregion // spell checker
    }
}
