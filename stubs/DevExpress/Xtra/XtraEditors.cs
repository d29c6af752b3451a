// Stand-in for DevExpress WinForms editors (DevExpress.XtraEditors and its sub-namespaces Controls, Repository, Popup,
// Calendar, Mask, Registrator, ViewInfo, Drawing): only the members Elledex calls. Editors are plain Windows Forms controls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.Utils.Win;
using DevExpress.XtraEditors.Calendar;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Mask;
using DevExpress.XtraEditors.Popup;
using DevExpress.XtraEditors.Registrator;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraEditors
{
    /// <summary>
    /// AutoSizeMode here only switches Label.AutoSize on or off: Default and Horizontal turn it on,
    /// None and Vertical turn it off. Vertical therefore does not grow the label's height to wrap
    /// its text.
    /// </summary>
    public enum LabelAutoSizeMode { Default, None, Horizontal, Vertical }

    public enum BorderStyles { Default, NoBorder, Simple, Flat, HotFlat, UltraFlat, Style3D, Office2003 }

    /// <summary>Application-wide look-and-feel switches.</summary>
    public static partial class WindowsFormsSettings
    {
        public static DefaultBoolean AllowAutoFilterConditionChange { get; set; } = DefaultBoolean.Default;
        public static bool PerMonitorDpiAware { get; private set; }
        public static bool ApplicationSettingsLoaded { get; private set; }

        /// <summary>
        /// In this stub the call only records a flag and changes no process DPI setting. In
        /// DevExpress, the call makes the application per-monitor DPI aware.
        /// </summary>
        public static void SetPerMonitorDpiAware() { PerMonitorDpiAware = true; }


        /// <summary>
        /// In this stub the call only records a flag and reads no configuration. In DevExpress, it
        /// loads the application's look-and-feel settings from the configuration file.
        /// </summary>
        public static void LoadApplicationSettings() { ApplicationSettingsLoaded = true; }
    }

    /// <summary>The icon of a form, given as an image or a DevExpress image name.</summary>
    public partial class FormIconOptions
    {
        public Image Image { get; set; }
        public ImageUri ImageUri { get; } = new ImageUri();
        public Icon Icon { get; set; }
    }

    /// <summary>A skinnable form; here a plain Windows Forms form.</summary>
    public partial class XtraForm : Form
    {
        public FormIconOptions IconOptions { get; } = new FormIconOptions();
        public AppearanceObject Appearance { get; } = new AppearanceObject();
    }

    /// <summary>Base of the DevExpress controls: a Windows Forms control with tooltip settings.</summary>
    public partial class BaseControl : Control
    {
        /// <summary>
        /// ToolTip and SuperTip are only stored here and no tooltip appears on hover. DevExpress
        /// controls show them through their tooltip controller.
        /// </summary>
        public ToolTipController ToolTipController { get; set; }
        public SuperToolTip SuperTip { get; set; }
        public string ToolTip { get; set; }
    }

    /// <summary>A label; AllowHtmlString lets the text carry simple HTML tags.</summary>
    public partial class LabelControl : Label
    {
        public LabelControl()
        {
            AutoSize = true;
        }

        public AppearanceObject Appearance { get; } = new AppearanceObject();
        /// <summary>
        /// AllowHtmlString is only stored in this stub, so tags in Text appear as literal
        /// characters. DevExpress renders the supported HTML tags when this is on.
        /// </summary>
        public bool AllowHtmlString { get; set; }

        private LabelAutoSizeMode autoSizeMode = LabelAutoSizeMode.Default;

        public LabelAutoSizeMode AutoSizeMode
        {
            get => autoSizeMode;
            set
            {
                autoSizeMode = value;
                AutoSize = value == LabelAutoSizeMode.Default || value == LabelAutoSizeMode.Horizontal;
            }
        }
    }

    public partial class PanelControl : Panel
    {
        public AppearanceObject Appearance { get; } = new AppearanceObject();
        /// <summary>
        /// This new BorderStyle hides Panel.BorderStyle, so setting it leaves the Windows Forms
        /// border unchanged and nothing is drawn for it. DevExpress paints the border in the chosen
        /// style.
        /// </summary>
        public new BorderStyles BorderStyle { get; set; }
    }

    public partial class SimpleButton : Button
    {
        public AppearanceObject Appearance { get; } = new AppearanceObject();
        public ImageOptions ImageOptions { get; } = new ImageOptions();
        public SuperToolTip SuperTip { get; set; }
    }

    public partial class SplitterControl : Splitter { }

    public partial class VScrollBar : System.Windows.Forms.VScrollBar { }

    public partial class HScrollBar : System.Windows.Forms.HScrollBar { }

    public delegate void ChangingEventHandler(object sender, ChangingEventArgs e);

    /// <summary>
    /// Base of all editors. The value lives in EditValue; the settings in Properties (a repository item, found through
    /// the EditorTypeName registration or created by CreateRepositoryItem).
    /// </summary>
    public partial class BaseEdit : BaseControl
    {
        private object editValue;
        private RepositoryItem properties;
        private bool settingText;

        public BaseEdit() { }

        /// <summary>The editor's settings object.</summary>
        public RepositoryItem Properties => properties ??= CreatePropertiesCore();

        private RepositoryItem CreatePropertiesCore()
        {
            RepositoryItem item = EditorRegistrationInfo.Default.Editors.CreateRepositoryItem(EditorTypeName) ?? CreateRepositoryItem();
            item.OwnerEdit = this;
            return item;
        }

        /// <summary>Creates the settings object when no registered editor type matches EditorTypeName.</summary>
        protected virtual RepositoryItem CreateRepositoryItem() => new RepositoryItem();

        public virtual string EditorTypeName => "BaseEdit";

        public virtual object EditValue
        {
            get => editValue;
            set
            {
                if (Equals(editValue, value)) return;
                var changing = new ChangingEventArgs(editValue, value);
                EditValueChanging?.Invoke(this, changing);
                if (changing.Cancel) return;
                editValue = changing.NewValue;
                IsModified = true;
                settingText = true;
                try { base.Text = Properties.GetDisplayText(Properties.DisplayFormat, editValue); }
                finally { settingText = false; }
                OnEditValueChanged();
            }
        }

        public override string Text
        {
            get => base.Text;
            set
            {
                base.Text = value;
                if (!settingText) EditValue = ParseEditorValue(value);
            }
        }

        public bool IsModified { get; set; }
        public bool ReadOnly { get => Properties.ReadOnly; set => Properties.ReadOnly = value; }

        public event EventHandler EditValueChanged;
        public event ChangingEventHandler EditValueChanging;
        public event ConvertEditValueEventHandler ParseEditValue;

        protected virtual void OnEditValueChanged()
        {
            EditValueChanged?.Invoke(this, EventArgs.Empty);
            Properties.RaiseEditValueChanged(this);
        }

        /// <summary>Turns text typed by the user into an edit value.</summary>
        protected virtual object ParseEditorValue(object value)
        {
            var args = new ConvertEditValueEventArgs(value);
            ParseEditValue?.Invoke(this, args);
            return ExtractParsedValue(args);
        }

        protected virtual object ExtractParsedValue(ConvertEditValueEventArgs e) => e.Value;

        /// <summary>Validates and commits the typed value; true when it was accepted.</summary>
        public virtual bool DoValidate()
        {
            var cancel = new CancelEventArgs();
            OnValidating(cancel);
            if (cancel.Cancel) return false;
            OnValidated(EventArgs.Empty);
            return true;
        }

        public virtual void SelectAll() { }

        public virtual void Reset() => EditValue = null;
    }

    /// <summary>A single-line text editor; the typing happens in an inner TextBox (MaskBox).</summary>
    public partial class TextEdit : BaseEdit
    {
        private readonly TextBox maskBox = new TextBox { BorderStyle = System.Windows.Forms.BorderStyle.None, Dock = DockStyle.Fill };
        private bool syncing;

        public TextEdit()
        {
            Controls.Add(maskBox);
            // Tab and a focus given to the editor reach the inner text box, where the typing happens.
            TabStop = false;
            Height = maskBox.PreferredHeight + 4;
            maskBox.TextChanged += (s, e) =>
            {
                if (syncing) return;
                syncing = true;
                try { base.Text = maskBox.Text; }
                finally { syncing = false; }
            };
        }

        public new RepositoryItemTextEdit Properties => (RepositoryItemTextEdit)base.Properties;

        protected override RepositoryItem CreateRepositoryItem() => new RepositoryItemTextEdit();

        public override string EditorTypeName => "TextEdit";

        public TextBox MaskBox => maskBox;

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            maskBox.Focus();
        }

        public override string Text
        {
            get => base.Text;
            set
            {
                base.Text = value;
                if (!syncing)
                {
                    syncing = true;
                    try { maskBox.Text = base.Text; }
                    finally { syncing = false; }
                }
            }
        }

        protected override void OnEditValueChanged()
        {
            if (!syncing)
            {
                syncing = true;
                try { maskBox.Text = base.Text; }
                finally { syncing = false; }
            }
            base.OnEditValueChanged();
        }

        public int SelectionStart { get => maskBox.SelectionStart; set => maskBox.SelectionStart = value; }
        public int SelectionLength { get => maskBox.SelectionLength; set => maskBox.SelectionLength = value; }
        public string SelectedText { get => maskBox.SelectedText; set => maskBox.SelectedText = value; }

        public override void SelectAll() => maskBox.SelectAll();

        public void DeselectAll() => maskBox.DeselectAll();
    }

    public partial class MemoEdit : TextEdit
    {
        public MemoEdit()
        {
            MaskBox.Multiline = true;
            MaskBox.ScrollBars = ScrollBars.Vertical;
        }

        public new RepositoryItemMemoEdit Properties => (RepositoryItemMemoEdit)base.Properties;

        protected override RepositoryItem CreateRepositoryItem() => new RepositoryItemMemoEdit();

        public override string EditorTypeName => "MemoEdit";
    }

    public delegate void ButtonPressedEventHandler(object sender, ButtonPressedEventArgs e);

    /// <summary>A text editor with buttons (Properties.Buttons).</summary>
    public partial class ButtonEdit : TextEdit
    {
        public new RepositoryItemButtonEdit Properties => (RepositoryItemButtonEdit)base.Properties;

        protected override RepositoryItem CreateRepositoryItem() => new RepositoryItemButtonEdit();

        public override string EditorTypeName => "ButtonEdit";

        public event ButtonPressedEventHandler ButtonClick;

        /// <summary>Shows one small button at the right edge for each visible editor button.</summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Buttons are built once, when the handle is created. Adding, removing or hiding
            // entries in Properties.Buttons afterwards changes nothing on screen in this stub,
            // unlike DevExpress, which updates the editor's buttons when the collection changes.
            foreach (var editorButton in Properties.Buttons.Where(b => b.Visible).Reverse())
            {
                var button = new Button
                {
                    Dock = DockStyle.Right,
                    Width = editorButton.Width > 0 ? editorButton.Width : Math.Max(18, Height),
                    Text = editorButton.Caption ?? ButtonText(editorButton.Kind),
                    Image = editorButton.ImageOptions.Image,
                    Enabled = editorButton.Enabled,
                    FlatStyle = FlatStyle.Flat,
                    TabStop = false,
                };
                button.FlatAppearance.BorderSize = 0;
                button.Click += (s, args) => PerformClick(editorButton);
                Controls.Add(button);
            }
            // TextEditStyle only makes the inner box read-only here, for both DisableTextEditor
            // and HideTextEditor. HideTextEditor does not hide the text box in this stub.
            MaskBox.ReadOnly = Properties.ReadOnly || Properties.TextEditStyle != TextEditStyles.Standard;
        }

        private static string ButtonText(ButtonPredefines kind) => kind switch
        {
            ButtonPredefines.Ellipsis => "…",
            ButtonPredefines.Combo or ButtonPredefines.DropDown or ButtonPredefines.Down => "▾",
            ButtonPredefines.Up => "▴",
            ButtonPredefines.Plus => "+",
            ButtonPredefines.Minus => "-",
            ButtonPredefines.Close or ButtonPredefines.Delete or ButtonPredefines.Clear => "×",
            ButtonPredefines.OK => "OK",
            ButtonPredefines.Search => "?",
            _ => string.Empty,
        };

        /// <summary>Raises ButtonClick for the given button, as clicking it does.</summary>
        public void PerformClick(EditorButton button)
        {
            var args = new ButtonPressedEventArgs(button);
            button?.RaiseClick(this);
            ButtonClick?.Invoke(this, args);
            Properties.RaiseButtonClick(this, args);
        }
    }

    /// <summary>An editor with a drop-down window; opening raises QueryPopUp, BeforePopup and Popup, closing raises Closed.</summary>
    public partial class PopupBaseEdit : ButtonEdit, IPopupControl
    {
        private PopupBaseForm popupForm;

        public new RepositoryItemPopupBase Properties => (RepositoryItemPopupBase)base.Properties;

        protected override RepositoryItem CreateRepositoryItem() => new RepositoryItemPopupBase();

        public override string EditorTypeName => "PopupBaseEdit";

        public bool IsPopupOpen { get; private set; }

        public event CancelEventHandler QueryPopUp;
        public event EventHandler BeforePopup;
        public event EventHandler Popup;
        public event ClosedEventHandler Closed;
        public event CloseUpEventHandler CloseUp;

        Control IPopupControl.PopupWindow => GetPopupEditForm();

        /// <summary>The drop-down button opens or closes the popup.</summary>
        public PopupBaseEdit()
        {
            ButtonClick += (s, e) =>
            {
                if (e.Button == null || e.Button.Kind == ButtonPredefines.Combo || e.Button.Kind == ButtonPredefines.DropDown)
                {
                    if (IsPopupOpen) ClosePopup(); else ShowPopup();
                }
            };
        }

        /// <summary>The drop-down window; created on first use.</summary>
        public PopupBaseForm GetPopupEditForm() => popupForm ??= CreatePopupForm();

        protected virtual PopupBaseForm CreatePopupForm() => new PopupBaseForm(this);

        public virtual void ShowPopup()
        {
            if (IsPopupOpen) return;
            var query = new CancelEventArgs();
            QueryPopUp?.Invoke(this, query);
            Properties.RaiseQueryPopUp(this, query);
            if (query.Cancel) return;
            BeforePopup?.Invoke(this, EventArgs.Empty);
            Properties.RaiseBeforePopup(this);
            var form = GetPopupEditForm();
            form.Location = PointToScreen(new Point(0, Height));
            form.Show(FindForm());
            IsPopupOpen = true;
            Popup?.Invoke(this, EventArgs.Empty);
            Properties.RaisePopup(this);
        }

        public virtual void ClosePopup() => ClosePopup(PopupCloseMode.Normal);

        protected virtual void ClosePopup(PopupCloseMode mode)
        {
            if (!IsPopupOpen) return;
            popupForm?.Hide();
            IsPopupOpen = false;
            // Only the editor's own CloseUp event is raised. Handlers attached to
            // Properties.CloseUp are never called in this stub, unlike DevExpress, where CloseUp
            // subscribed on the repository item fires as well.
            var closeUp = new CloseUpEventArgs(EditValue, true, mode);
            CloseUp?.Invoke(this, closeUp);
            if (closeUp.AcceptValue && !Equals(closeUp.Value, EditValue)) EditValue = closeUp.Value;
            var closed = new ClosedEventArgs(mode);
            Closed?.Invoke(this, closed);
            Properties.RaiseClosed(this, closed);
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing) popupForm?.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>A text editor with a drop-down list of items (Properties.Items).</summary>
    public partial class ComboBoxEdit : PopupBaseEdit
    {
        public new RepositoryItemComboBox Properties => (RepositoryItemComboBox)base.Properties;

        protected override RepositoryItem CreateRepositoryItem() => new RepositoryItemComboBox();

        protected override PopupBaseForm CreatePopupForm() => new PopupListBoxForm(this);

        public override string EditorTypeName => "ComboBoxEdit";

        public virtual int SelectedIndex
        {
            get => Properties.Items.IndexOf(EditValue);
            set => EditValue = value >= 0 && value < Properties.Items.Count ? Properties.Items[value] : null;
        }

        public object SelectedItem
        {
            get => SelectedIndex >= 0 ? Properties.Items[SelectedIndex] : null;
            set => EditValue = value;
        }

        public event EventHandler SelectedIndexChanged;
        public event EventHandler SelectedValueChanged;

        /// <summary>
        /// Properties.SelectedIndexChanged is never raised here, only the editor's own events. In
        /// DevExpress, the repository item's SelectedIndexChanged fires too. These events fire on
        /// every edit value change, even when the index stays the same.
        /// </summary>
        protected override void OnEditValueChanged()
        {
            base.OnEditValueChanged();
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            SelectedValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public partial class ImageComboBoxEdit : ComboBoxEdit
    {
        public new RepositoryItemImageComboBox Properties => (RepositoryItemImageComboBox)base.Properties;

        protected override RepositoryItem CreateRepositoryItem() => new RepositoryItemImageComboBox();

        public override string EditorTypeName => "ImageComboBoxEdit";

        /// <summary>The index of the item whose value is the edit value; picking an item makes its value the edit value.</summary>
        public override int SelectedIndex
        {
            get => Properties.Items.IndexOf(Properties.Items.GetItem(EditValue));
            set => EditValue = value >= 0 && value < Properties.Items.Count ? (Properties.Items[value] as ImageComboBoxItem)?.Value : null;
        }
    }

    /// <summary>A drop-down of check boxes; the checked values are joined with Properties.SeparatorChar.</summary>
    public partial class CheckedComboBoxEdit : PopupBaseEdit
    {
        public new RepositoryItemCheckedComboBoxEdit Properties => (RepositoryItemCheckedComboBoxEdit)base.Properties;

        protected override RepositoryItem CreateRepositoryItem() => new RepositoryItemCheckedComboBoxEdit();

        /// <summary>
        /// No drop-down is built for this editor: CreatePopupForm is not overridden, so its popup
        /// is an empty PopupBaseForm. DevExpress shows the check list of Properties.Items there.
        /// Checking items changes the value only when RefreshEditValue is called.
        /// </summary>
        public override string EditorTypeName => "CheckedComboBoxEdit";


        public void RefreshEditValue()
        {
            var sep = Properties.SeparatorChar + " ";
            EditValue = string.Join(sep, Properties.Items.Cast<CheckedListBoxItem>().Where(i => i.CheckState == CheckState.Checked).Select(i => Convert.ToString(i.Value)));
        }
    }

    /// <summary>A date editor with a drop-down calendar.</summary>
    public partial class DateEdit : PopupBaseEdit
    {
        public new RepositoryItemDateEdit Properties => (RepositoryItemDateEdit)base.Properties;

        protected override RepositoryItem CreateRepositoryItem() => new RepositoryItemDateEdit();

        protected override PopupBaseForm CreatePopupForm() => new PopupDateEditForm(this);

        public override string EditorTypeName => "DateEdit";

        public DateTime DateTime
        {
            get => EditValue is DateTime d ? d : DateTime.MinValue;
            set => EditValue = value;
        }

        protected override object ExtractParsedValue(ConvertEditValueEventArgs e)
        {
            if (e.Value is string s)
            {
                if (string.IsNullOrWhiteSpace(s)) return null;
                if (DateTime.TryParse(s, out var d)) return d;
            }
            return e.Value;
        }
    }

    public partial class CheckEdit : BaseEdit
    {
        public new RepositoryItemCheckEdit Properties => (RepositoryItemCheckEdit)base.Properties;

        protected override RepositoryItem CreateRepositoryItem() => new RepositoryItemCheckEdit();

        public override string EditorTypeName => "CheckEdit";

        public bool Checked
        {
            // ValueChecked and ValueUnchecked are ignored here: Checked is true only when
            // EditValue is the boolean true. DevExpress maps those values to the check state. No
            // check box or caption is drawn, since the editor is a bare control.
            get => EditValue is bool b && b;
            set => EditValue = value;
        }

        public event EventHandler CheckedChanged;

        protected override void OnEditValueChanged()
        {
            base.OnEditValueChanged();
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>A list of check boxes; Items is kept in step with the underlying Windows Forms list.</summary>
    public partial class CheckedListBoxControl : CheckedListBox
    {
        private bool syncing;

        public CheckedListBoxControl()
        {
            Items = new CheckedListBoxItemCollection();
            Items.Changed += (s, e) => SyncItems();
            base.ItemCheck += (s, e) =>
            {
                if (syncing) return;
                if (e.Index >= 0 && e.Index < Items.Count) Items[e.Index].CheckState = e.NewValue;
                ItemCheck?.Invoke(this, new DevExpress.XtraEditors.Controls.ItemCheckEventArgs(e.Index, e.NewValue));
            };
        }

        public new CheckedListBoxItemCollection Items { get; }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            ToolTipController?.UpdateToolTip(this, e.Location);
        }
        public ToolTipController ToolTipController { get; set; }
        public AppearanceObject Appearance { get; } = new AppearanceObject();

        public new event DevExpress.XtraEditors.Controls.ItemCheckEventHandler ItemCheck;

        /// <summary>Copies Items (text and check state) into the underlying list.</summary>
        protected internal void SyncItems()
        {
            syncing = true;
            try
            {
                BeginUpdate();
                base.Items.Clear();
                foreach (var item in Items) base.Items.Add(item, item.CheckState);
                EndUpdate();
            }
            finally { syncing = false; }
        }

        public new void SetItemChecked(int index, bool value) => SetItemCheckState(index, value ? CheckState.Checked : CheckState.Unchecked);

        public new void SetItemCheckState(int index, CheckState state)
        {
            if (index < 0 || index >= Items.Count) return;
            Items[index].CheckState = state;
            if (index < base.Items.Count) base.SetItemCheckState(index, state);
        }

        public new bool GetItemChecked(int index) => index >= 0 && index < Items.Count && Items[index].CheckState == CheckState.Checked;


        public object GetItem(int index) => index >= 0 && index < Items.Count ? Items[index] : null;

        public void CheckAll()
        {
            for (int i = 0; i < Items.Count; i++) SetItemChecked(i, true);
        }

        public void UnCheckAll()
        {
            for (int i = 0; i < Items.Count; i++) SetItemChecked(i, false);
        }
    }

    /// <summary>Arguments of the message box that XtraMessageBox.Show(args) displays.</summary>
    public partial class XtraMessageBoxArgs
    {
        public XtraMessageBoxArgs() { }

        public XtraMessageBoxArgs(IWin32Window owner, string text, string caption, DialogResult[] buttons, Icon icon, int defaultButtonIndex)
        {
            Owner = owner;
            Text = text;
            Caption = caption;
            Buttons = buttons ?? new[] { DialogResult.OK };
            Icon = icon;
            DefaultButtonIndex = defaultButtonIndex;
        }

        public IWin32Window Owner { get; set; }
        public string Text { get; set; }
        public string Caption { get; set; }
        public DialogResult[] Buttons { get; set; } = { DialogResult.OK };
        public Icon Icon { get; set; }
        public int DefaultButtonIndex { get; set; }

        public event EventHandler<XtraMessageShowingArgs> Showing;

        internal void RaiseShowing(XtraMessageShowingArgs e) => Showing?.Invoke(this, e);
    }

    /// <summary>The buttons of a message box about to be shown, keyed by their result.</summary>
    public partial class XtraMessageShowingArgs : EventArgs
    {
        public XtraMessageShowingArgs(IEnumerable<DialogResult> results)
        {
            foreach (var r in results) Buttons[r] = new SimpleButton { Text = r.ToString(), DialogResult = r };
        }

        public Dictionary<DialogResult, SimpleButton> Buttons { get; } = new Dictionary<DialogResult, SimpleButton>();
    }

    /// <summary>Message boxes, shown with System.Windows.Forms.MessageBox.</summary>
    public static partial class XtraMessageBox
    {
        public static DialogResult Show(string text) => MessageBox.Show(text);

        public static DialogResult Show(string text, string caption) => MessageBox.Show(text, caption);

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons) => Answer?.Invoke(text, caption) ?? MessageBox.Show(text, caption, buttons);

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) => Answer?.Invoke(text, caption) ?? MessageBox.Show(text, caption, buttons, icon);

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton) => Answer?.Invoke(text, caption) ?? MessageBox.Show(text, caption, buttons, icon, defaultButton);

        public static DialogResult Show(IWin32Window owner, string text) => MessageBox.Show(owner, text);

        public static DialogResult Show(IWin32Window owner, string text, string caption) => MessageBox.Show(owner, text, caption);

        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons) => MessageBox.Show(owner, text, caption, buttons);

        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) => MessageBox.Show(owner, text, caption, buttons, icon);

        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton) => MessageBox.Show(owner, text, caption, buttons, icon, defaultButton);

        /// <summary>
        /// Shows a box with the buttons of args. The standard box offers at most Yes/No/Cancel, so the buttons are mapped
        /// onto the nearest MessageBoxButtons; renamed button texts (set in Showing) are appended to the text.
        /// </summary>
        public static DialogResult Show(XtraMessageBoxArgs args)
        {
            var showing = new XtraMessageShowingArgs(args.Buttons);
            args.RaiseShowing(showing);
            var results = args.Buttons;
            MessageBoxButtons buttons =
                results.Contains(DialogResult.Yes) && results.Contains(DialogResult.No)
                    ? (results.Contains(DialogResult.Cancel) ? MessageBoxButtons.YesNoCancel : MessageBoxButtons.YesNo)
                    : results.Contains(DialogResult.Cancel) ? MessageBoxButtons.OKCancel : MessageBoxButtons.OK;
            string text = args.Text;
            var renamed = showing.Buttons.Where(b => b.Value.Text != b.Key.ToString()).ToList();
            // The standard box cannot rename its buttons, so renamed captions are listed under the
            // message instead. DevExpress shows the new texts on the buttons themselves.
            if (renamed.Count > 0)
                text += Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, renamed.Select(b => $"{b.Key}: {b.Value.Text}"));
            // Any icon at all becomes the question-mark icon. The given icon itself is not shown,
            // unlike DevExpress, which displays the icon passed in the arguments.
            MessageBoxIcon icon = args.Icon == null ? MessageBoxIcon.None : MessageBoxIcon.Question;
            MessageBoxDefaultButton defaultButton = args.DefaultButtonIndex switch
            {
                1 => MessageBoxDefaultButton.Button2,
                2 => MessageBoxDefaultButton.Button3,
                _ => MessageBoxDefaultButton.Button1,
            };
            return args.Owner != null
                ? MessageBox.Show(args.Owner, text, args.Caption, buttons, icon, defaultButton)
                : MessageBox.Show(text, args.Caption, buttons, icon, defaultButton);
        }
    }
}

namespace DevExpress.XtraEditors.Controls
{
    public enum TextEditStyles { Standard, DisableTextEditor, HideTextEditor }

    public enum ButtonPredefines { Glyph, Ellipsis, Combo, Close, Delete, OK, Plus, Minus, Redo, Undo, Search, Clear, DropDown, Down, Up, Left, Right, SpinUp, SpinDown }

    public enum PopupCloseMode { Normal, Cancel, Immediate, ButtonClick, CloseUpKey }

    public enum DateEditCalendarViewType { MonthInfo, YearInfo, YearsInfo, YearsGroupInfo, QuarterInfo }

    public partial class ChangingEventArgs : CancelEventArgs
    {
        public ChangingEventArgs(object oldValue, object newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public object OldValue { get; }
        public object NewValue { get; set; }
    }

    public delegate void ConvertEditValueEventHandler(object sender, ConvertEditValueEventArgs e);

    public partial class ConvertEditValueEventArgs : EventArgs
    {
        public ConvertEditValueEventArgs() { }
        public ConvertEditValueEventArgs(object value) { Value = value; }

        public object Value { get; set; }
        public bool Handled { get; set; }
    }

    public delegate void ClosedEventHandler(object sender, ClosedEventArgs e);

    public partial class ClosedEventArgs : EventArgs
    {
        public ClosedEventArgs(PopupCloseMode closeMode) { CloseMode = closeMode; }

        public PopupCloseMode CloseMode { get; }
    }

    public delegate void CloseUpEventHandler(object sender, CloseUpEventArgs e);

    public partial class CloseUpEventArgs : EventArgs
    {
        public CloseUpEventArgs(object value, bool acceptValue, PopupCloseMode closeMode)
        {
            Value = value;
            AcceptValue = acceptValue;
            CloseMode = closeMode;
        }

        public object Value { get; set; }
        public bool AcceptValue { get; set; }
        public PopupCloseMode CloseMode { get; }
    }

    public partial class EditorButtonImageOptions : ImageOptions { }

    /// <summary>A button shown inside a ButtonEdit.</summary>
    public partial class EditorButton : IDisposable
    {
        public int Width { get; set; } = -1;

        /// <summary>Raised when the button is clicked (ButtonEdit.PerformClick).</summary>
        public event EventHandler Click;

        internal void RaiseClick(object sender) => Click?.Invoke(sender ?? this, EventArgs.Empty);

        public void Dispose() => Click = null;

        public EditorButton() { }
        public EditorButton(ButtonPredefines kind) { Kind = kind; }
        public EditorButton(EditorButtonImageOptions imageOptions, ButtonPredefines kind, SuperToolTip superTip)
        {
            ImageOptions = imageOptions ?? new EditorButtonImageOptions();
            Kind = kind;
            SuperTip = superTip;
        }

        public ButtonPredefines Kind { get; set; }
        public EditorButtonImageOptions ImageOptions { get; } = new EditorButtonImageOptions();
        public SuperToolTip SuperTip { get; set; }
        public string Caption { get; set; }
        public string ToolTip { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public object Tag { get; set; }
    }

    public partial class EditorButtonCollection : Collection<EditorButton>
    {
        public void AddRange(IEnumerable<EditorButton> buttons)
        {
            foreach (var b in buttons) Add(b);
        }
    }

    public partial class ButtonPressedEventArgs : EventArgs
    {
        public ButtonPressedEventArgs(EditorButton button) { Button = button; }

        public EditorButton Button { get; }
    }

    /// <summary>The items of a combo box (plain objects).</summary>
    public partial class ComboBoxItemCollection : Collection<object>
    {
        private int updateCount;

        public void AddRange(IEnumerable items)
        {
            foreach (var i in items) Add(i);
        }

        public void BeginUpdate() => updateCount++;

        public void EndUpdate() { if (updateCount > 0) updateCount--; }

    }

    /// <summary>An entry of an image combo box: a value with a description and image index.</summary>
    public partial class ImageComboBoxItem
    {
        public ImageComboBoxItem() { }
        public ImageComboBoxItem(object value) { Value = value; }
        public ImageComboBoxItem(string description, object value) : this(value) { Description = description; }
        public ImageComboBoxItem(string description, object value, int imageIndex) : this(description, value) { ImageIndex = imageIndex; }

        public object Value { get; set; }
        public string Description { get; set; }
        public int ImageIndex { get; set; } = -1;

        public override string ToString() => Description ?? Convert.ToString(Value);
    }

    public partial class ImageComboBoxItemCollection : ComboBoxItemCollection
    {
        public ImageComboBoxItem GetItem(object value) => this.OfType<ImageComboBoxItem>().FirstOrDefault(i => Equals(i.Value, value));
    }

    /// <summary>An entry of a checked list: a value with a description and a check state.</summary>
    public partial class CheckedListBoxItem
    {
        public CheckedListBoxItem() { }
        public CheckedListBoxItem(object value) { Value = value; }
        public CheckedListBoxItem(object value, bool isChecked) : this(value) { CheckState = isChecked ? CheckState.Checked : CheckState.Unchecked; }
        public CheckedListBoxItem(object value, string description) : this(value) { Description = description; }
        public CheckedListBoxItem(object value, string description, CheckState checkState) : this(value, description) { CheckState = checkState; }

        public object Value { get; set; }
        public string Description { get; set; }
        public CheckState CheckState { get; set; }
        public bool Enabled { get; set; } = true;
        public object Tag { get; set; }

        public override string ToString() => Description ?? Convert.ToString(Value);
    }

    public partial class CheckedListBoxItemCollection : Collection<CheckedListBoxItem>
    {
        private int updateCount;

        /// <summary>Raised after the items changed (not while updating; once at EndUpdate).</summary>
        public event EventHandler Changed;

        private void OnChanged()
        {
            if (updateCount == 0) Changed?.Invoke(this, EventArgs.Empty);
        }

        protected override void InsertItem(int index, CheckedListBoxItem item)
        {
            base.InsertItem(index, item);
            OnChanged();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            OnChanged();
        }

        protected override void SetItem(int index, CheckedListBoxItem item)
        {
            base.SetItem(index, item);
            OnChanged();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            OnChanged();
        }

        public CheckedListBoxItem Add(object value)
        {
            var item = value as CheckedListBoxItem ?? new CheckedListBoxItem(value);
            base.Add(item);
            return item;
        }

        public CheckedListBoxItem Add(object value, bool isChecked)
        {
            var item = new CheckedListBoxItem(value, isChecked);
            base.Add(item);
            return item;
        }

        public CheckedListBoxItem Add(object value, string description)
        {
            var item = new CheckedListBoxItem(value, description);
            base.Add(item);
            return item;
        }

        public CheckedListBoxItem Add(object value, string description, CheckState checkState, bool enabled)
        {
            var item = new CheckedListBoxItem(value, description, checkState) { Enabled = enabled };
            base.Add(item);
            return item;
        }

        public void AddRange(IEnumerable<CheckedListBoxItem> items)
        {
            foreach (var i in items) base.Add(i);
        }


        public void BeginUpdate() => updateCount++;

        public void EndUpdate()
        {
            if (updateCount > 0) updateCount--;
            OnChanged();
        }
    }

    public delegate void ItemCheckEventHandler(object sender, ItemCheckEventArgs e);

    public partial class ItemCheckEventArgs : EventArgs
    {
        public ItemCheckEventArgs(int index, CheckState state)
        {
            Index = index;
            State = state;
        }

        public int Index { get; }
        public CheckState State { get; }
    }
}

namespace DevExpress.XtraEditors.Mask
{
    public enum MaskType { None, DateTime, DateTimeAdvancingCaret, Numeric, RegEx, Regular, Simple, Custom, DateOnly, TimeOnly }

    public partial class MaskProperties
    {
        public MaskType MaskType { get; set; }
        public string EditMask { get; set; } = string.Empty;
        public bool UseMaskAsDisplayFormat { get; set; }
        public bool IgnoreMaskBlank { get; set; } = true;
        public bool SaveLiteral { get; set; } = true;
    }
}

namespace DevExpress.XtraEditors.Repository
{
    public enum EditValueTypeCollection { CSV, List }

    /// <summary>
    /// The settings of an editor; used both by standalone editors (Properties) and by grid columns / bar items.
    /// Editors forward their events here so handlers attached to the repository item run for every editor using it.
    /// </summary>
    public partial class RepositoryItem : Component
    {
        public virtual string EditorTypeName => "BaseEdit";

        /// <summary>The standalone editor these settings belong to (null for a shared repository item).</summary>
        public BaseEdit OwnerEdit { get; internal set; }

        public FormatInfo DisplayFormat { get; } = new FormatInfo();
        public FormatInfo EditFormat { get; } = new FormatInfo();
        public bool ReadOnly { get; set; }
        public bool AutoHeight { get; set; } = true;
        public string Name { get; set; }
        public AppearanceObject Appearance { get; } = new AppearanceObject();
        public object Tag { get; set; }

        public event EventHandler EditValueChanged;
        public event ConvertEditValueEventHandler ParseEditValue;

        internal void RaiseEditValueChanged(object sender) => EditValueChanged?.Invoke(sender, EventArgs.Empty);

        /// <summary>The text shown for editValue with the given format.</summary>
        public virtual string GetDisplayText(FormatInfo format, object editValue) => (format ?? DisplayFormat).GetDisplayText(editValue);

        public string GetDisplayText(object editValue) => GetDisplayText(DisplayFormat, editValue);

        /// <summary>Creates a standalone editor using these settings.</summary>
        public virtual BaseEdit CreateEditor() => EditorRegistrationInfo.Default.Editors.CreateEditor(EditorTypeName) ?? new BaseEdit();

        public virtual void Assign(RepositoryItem item)
        {
            if (item == null) return;
            ReadOnly = item.ReadOnly;
            AutoHeight = item.AutoHeight;
            DisplayFormat.FormatType = item.DisplayFormat.FormatType;
            DisplayFormat.FormatString = item.DisplayFormat.FormatString;
            EditFormat.FormatType = item.EditFormat.FormatType;
            EditFormat.FormatString = item.EditFormat.FormatString;
        }
    }

    public partial class RepositoryItemTextEdit : RepositoryItem
    {
        public override string EditorTypeName => "TextEdit";

        /// <summary>
        /// The mask settings are only stored and the inner TextBox accepts any text. In DevExpress,
        /// the mask limits what can be typed and can format the display. CharacterCasing and
        /// NullValuePrompt below are also never passed to the text box in this stub.
        /// </summary>
        public MaskProperties Mask { get; } = new MaskProperties();
        public bool UseMaskAsDisplayFormat { get => Mask.UseMaskAsDisplayFormat; set => Mask.UseMaskAsDisplayFormat = value; }
        public bool ValidateOnEnterKey { get; set; }
        public DefaultBoolean AllowNullInput { get; set; } = DefaultBoolean.Default;
        public string NullText { get; set; } = string.Empty;
        public string NullValuePrompt { get; set; }
        public CharacterCasing CharacterCasing { get; set; }

        public override string GetDisplayText(FormatInfo format, object editValue)
        {
            if (editValue == null || editValue is DBNull) return NullText ?? string.Empty;
            return base.GetDisplayText(format, editValue);
        }
    }

    public partial class RepositoryItemMemoEdit : RepositoryItemTextEdit
    {
        public override string EditorTypeName => "MemoEdit";

        /// <summary>
        /// ScrollBars and WordWrap are not applied, since MemoEdit always sets a vertical scroll
        /// bar on its inner box. DevExpress applies both settings to the memo.
        /// </summary>
        public ScrollBars ScrollBars { get; set; } = ScrollBars.Vertical;
        public bool WordWrap { get; set; } = true;
    }

    public partial class RepositoryItemButtonEdit : RepositoryItemTextEdit
    {
        public RepositoryItemButtonEdit()
        {
            Buttons.Add(new EditorButton(ButtonPredefines.Ellipsis));
        }

        public override string EditorTypeName => "ButtonEdit";

        public EditorButtonCollection Buttons { get; } = new EditorButtonCollection();
        public TextEditStyles TextEditStyle { get; set; }

        public event ButtonPressedEventHandler ButtonClick;

        internal void RaiseButtonClick(object sender, ButtonPressedEventArgs e) => ButtonClick?.Invoke(sender, e);
    }

    /// <summary>Settings of editors with a drop-down window; the editor raises these events when its popup opens and closes.</summary>
    public partial class RepositoryItemPopupBase : RepositoryItemButtonEdit
    {
        public RepositoryItemPopupBase()
        {
            Buttons.Clear();
            Buttons.Add(new EditorButton(ButtonPredefines.Combo));
        }

        public override string EditorTypeName => "PopupBaseEdit";

        public bool PopupSizeable { get; set; }
        public bool ShowDropDown { get; set; } = true;

        public event CancelEventHandler QueryPopUp;
        public event EventHandler BeforePopup;
        public event EventHandler Popup;
        public event ClosedEventHandler Closed;
        public event CloseUpEventHandler CloseUp;

        internal void RaiseQueryPopUp(object sender, CancelEventArgs e) => QueryPopUp?.Invoke(sender, e);
        internal void RaiseBeforePopup(object sender) => BeforePopup?.Invoke(sender, EventArgs.Empty);
        internal void RaisePopup(object sender) => Popup?.Invoke(sender, EventArgs.Empty);
        internal void RaiseClosed(object sender, ClosedEventArgs e) => Closed?.Invoke(sender, e);
        internal void RaiseCloseUp(object sender, CloseUpEventArgs e) => CloseUp?.Invoke(sender, e);
    }

    public partial class RepositoryItemComboBox : RepositoryItemPopupBase
    {
        public override string EditorTypeName => "ComboBoxEdit";

        private ComboBoxItemCollection items;

        public ComboBoxItemCollection Items => items ??= CreateItemCollection();

        /// <summary>The collection Items holds (an image combo box's holds ImageComboBoxItems).</summary>
        protected virtual ComboBoxItemCollection CreateItemCollection() => new ComboBoxItemCollection();

        public bool ItemAutoHeight { get; set; }
        /// <summary>
        /// Sorted, AutoComplete and ImmediatePopup are only stored in this stub. The drop-down
        /// lists items in collection order, and typing neither completes nor opens the list, unlike
        /// DevExpress, which applies these settings.
        /// </summary>
        public bool ImmediatePopup { get; set; }
        public int DropDownRows { get; set; } = 7;
        public bool Sorted { get; set; }
        public bool AutoComplete { get; set; } = true;

        public event EventHandler SelectedIndexChanged;

        internal void RaiseSelectedIndexChanged(object sender) => SelectedIndexChanged?.Invoke(sender, EventArgs.Empty);
    }

    public partial class RepositoryItemImageComboBox : RepositoryItemComboBox
    {
        /// <summary>The value is one of the items: the text box takes no typed text.</summary>
        public RepositoryItemImageComboBox()
        {
            TextEditStyle = TextEditStyles.DisableTextEditor;
        }

        public override string EditorTypeName => "ImageComboBoxEdit";

        public new ImageComboBoxItemCollection Items => (ImageComboBoxItemCollection)base.Items;

        protected override ComboBoxItemCollection CreateItemCollection() => new ImageComboBoxItemCollection();

        /// <summary>The images the items' ImageIndex points into (an ImageList).</summary>
        public object SmallImages { get; set; }

        public override string GetDisplayText(FormatInfo format, object editValue)
        {
            var item = Items.GetItem(editValue);
            return item != null ? item.ToString() : base.GetDisplayText(format, editValue);
        }
    }

    public partial class RepositoryItemCheckedComboBoxEdit : RepositoryItemPopupBase
    {
        public override string EditorTypeName => "CheckedComboBoxEdit";

        public CheckedListBoxItemCollection Items { get; } = new CheckedListBoxItemCollection();
        public char SeparatorChar { get; set; } = ',';
        public EditValueTypeCollection EditValueType { get; set; }
        public int DropDownRows { get; set; } = 7;
        public bool SelectAllItemVisible { get; set; } = true;
    }

    public delegate void CustomDrawDayNumberCellEventHandler(object sender, CustomDrawDayNumberCellEventArgs e);

    public delegate void DisableCalendarDateEventHandler(object sender, DisableCalendarDateEventArgs e);

    public partial class RepositoryItemDateEdit : RepositoryItemPopupBase
    {
        public override string EditorTypeName => "DateEdit";

        public bool ShowWeekNumbers { get; set; }
        public DefaultBoolean CalendarTimeEditing { get; set; } = DefaultBoolean.Default;
        public RepositoryItemTimeEdit CalendarTimeProperties { get; } = new RepositoryItemTimeEdit();
        public int RowCount { get; set; } = 1;
        public int ColumnCount { get; set; } = 1;
        /// <summary>
        /// MinValue and MaxValue are not passed to the calendar in this stub, so dates outside them
        /// can still be picked. DevExpress restricts the calendar and the editor to that range.
        /// RowCount, ColumnCount, ShowToday, ShowClear and CalendarTimeEditing are likewise only
        /// stored.
        /// </summary>
        public DateTime MinValue { get; set; }
        public DateTime MaxValue { get; set; }
        public bool ShowToday { get; set; } = true;
        public bool ShowClear { get; set; } = true;

        /// <summary>
        /// DrawItem is never raised in this stub, unlike DevExpress, which raises it for each day
        /// cell it draws so that handlers can restyle that cell.
        /// </summary>
        public event CustomDrawDayNumberCellEventHandler DrawItem;
        public event DisableCalendarDateEventHandler DisableCalendarDate;

        /// <summary>Raised by the calendar for each day cell it draws.</summary>

        /// <summary>Asks the handlers whether the date can be picked; true when it is disabled.</summary>
        public bool IsDateDisabled(object sender, DateTime date, DateEditCalendarViewType view)
        {
            var e = new DisableCalendarDateEventArgs(date, view);
            DisableCalendarDate?.Invoke(sender, e);
            // Disabled dates are checked only when one is committed in the drop-down. They look
            // like any other day, unlike DevExpress, which shows disabled dates dimmed in the
            // calendar.
            return e.IsDisabled;
        }
    }

    public partial class RepositoryItemTimeEdit : RepositoryItemButtonEdit
    {
        public override string EditorTypeName => "TimeEdit";
    }

    public partial class RepositoryItemCheckEdit : RepositoryItem
    {
        public override string EditorTypeName => "CheckEdit";

        public string Caption { get; set; }
        public object ValueChecked { get; set; } = true;
        public object ValueUnchecked { get; set; } = false;
    }

}

namespace DevExpress.XtraEditors.Popup
{
    /// <summary>The drop-down window of a PopupBaseEdit.</summary>
    public partial class PopupBaseForm : Form
    {
        public PopupBaseForm() : this(null) { }

        public PopupBaseForm(PopupBaseEdit ownerEdit)
        {
            OwnerEdit = ownerEdit;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
        }

        public PopupBaseEdit OwnerEdit { get; }

    }

    /// <summary>The list shown in a combo box drop-down.</summary>
    public partial class PopupListBox : ListBox
    {
        public PopupListBox()
        {
            Controls.Add(new DevExpress.XtraEditors.VScrollBar { Dock = DockStyle.Right, Visible = false });
        }
    }

    public partial class PopupListBoxForm : PopupBaseForm
    {
        public PopupListBoxForm(ComboBoxEdit ownerEdit) : base(ownerEdit)
        {
            ListBox = new PopupListBox { Dock = DockStyle.Fill };
            Controls.Add(ListBox);
            Size = new Size(Math.Max(ownerEdit.Width, 120), ListBox.ItemHeight * Math.Max(1, Math.Min(ownerEdit.Properties.DropDownRows, Math.Max(1, ownerEdit.Properties.Items.Count))) + 4);
            VisibleChanged += (s, e) =>
            {
                if (!Visible) return;
                ListBox.Items.Clear();
                ListBox.Items.AddRange(ownerEdit.Properties.Items.ToArray());
                ListBox.SelectedIndex = ownerEdit.SelectedIndex;
            };
            // An image combo box's items show their image (SmallImages) before the caption.
            if (ownerEdit.Properties is RepositoryItemImageComboBox imageCombo)
            {
                ListBox.DrawMode = DrawMode.OwnerDrawFixed;
                ListBox.DrawItem += (s, e) =>
                {
                    if (e.Index < 0) return;
                    e.DrawBackground();
                    var item = ListBox.Items[e.Index];
                    int x = e.Bounds.X;
                    if (item is ImageComboBoxItem { ImageIndex: >= 0 } imageItem && imageCombo.SmallImages is ImageList images && imageItem.ImageIndex < images.Images.Count)
                    {
                        e.Graphics.DrawImage(images.Images[imageItem.ImageIndex], x, e.Bounds.Y, e.Bounds.Height, e.Bounds.Height);
                        x += e.Bounds.Height + 2;
                    }
                    TextRenderer.DrawText(e.Graphics, item.ToString(), e.Font, new Point(x, e.Bounds.Y), e.ForeColor);
                };
            }
            ListBox.Click += (s, e) =>
            {
                if (ListBox.SelectedIndex >= 0) ownerEdit.SelectedIndex = ListBox.SelectedIndex;
                ownerEdit.ClosePopup();
            };
        }

        public PopupListBox ListBox { get; }
    }

    /// <summary>The drop-down calendar of a DateEdit.</summary>
    public partial class PopupDateEditForm : PopupBaseForm
    {
        public PopupDateEditForm(DateEdit ownerEdit) : base(ownerEdit)
        {
            Calendar = new CalendarControl { Dock = DockStyle.Fill };
            if (ownerEdit.EditValue is DateTime d) Calendar.DateTime = d;
            Controls.Add(Calendar);
            ClientSize = Calendar.Size;
            Calendar.ShowWeekNumbers = ownerEdit.Properties.ShowWeekNumbers;
            Calendar.DateTimeCommit += (s, e) =>
            {
                // Dates that DisableCalendarDate handlers block cannot be picked.
                if (ownerEdit.Properties.IsDateDisabled(ownerEdit, Calendar.DateTime, DateEditCalendarViewType.MonthInfo)) return;
                ownerEdit.EditValue = Calendar.DateTime;
                ownerEdit.ClosePopup();
            };
        }

        public CalendarControl Calendar { get; }
    }
}

namespace DevExpress.XtraEditors.Calendar
{
    /// <summary>A month calendar; DateTime is the selected date.</summary>
    public partial class CalendarControl : MonthCalendar
    {
        public CalendarControl()
        {
            MaxSelectionCount = 1;
            DateSelected += (s, e) => DateTimeCommit?.Invoke(this, EventArgs.Empty);
        }

        public DateTime DateTime
        {
            get => SelectionStart;
            set
            {
                if (value < MinDate) value = MinDate;
                if (value > MaxDate) value = MaxDate;
                SetDate(value);
            }
        }

        public event EventHandler DateTimeCommit;
    }

    public partial class CustomDrawDayNumberCellEventArgs : EventArgs
    {
        public CustomDrawDayNumberCellEventArgs(DateTime date, DevExpress.XtraEditors.Controls.DateEditCalendarViewType view)
        {
            Date = date;
            View = view;
        }

        public DateTime Date { get; }
        public DevExpress.XtraEditors.Controls.DateEditCalendarViewType View { get; }
        public AppearanceObject Style { get; } = new AppearanceObject();
        public bool Selected { get; set; }
        public bool Inactive { get; set; }
        public bool Handled { get; set; }
        public Graphics Graphics { get; set; }
        public Rectangle Bounds { get; set; }
    }

    public partial class DisableCalendarDateEventArgs : EventArgs
    {
        public DisableCalendarDateEventArgs(DateTime date, DevExpress.XtraEditors.Controls.DateEditCalendarViewType view)
        {
            Date = date;
            View = view;
        }

        public DateTime Date { get; }
        public DevExpress.XtraEditors.Controls.DateEditCalendarViewType View { get; }
        public bool IsDisabled { get; set; }
    }
}

namespace DevExpress.XtraEditors.ViewInfo
{
    /// <summary>Layout information of an editor (the type is only named in editor registrations).</summary>
    public partial class BaseEditViewInfo { }

    public partial class TextEditViewInfo : BaseEditViewInfo { }

    public partial class ButtonEditViewInfo : TextEditViewInfo { }

    public partial class PopupBaseEditViewInfo : ButtonEditViewInfo { }

    public partial class ComboBoxViewInfo : PopupBaseEditViewInfo { }
}

namespace DevExpress.XtraEditors.Drawing
{
    /// <summary>Painter of an editor (only named in editor registrations; nothing is painted by the stand-in).</summary>
    public partial class BaseEditPainter { }

    public partial class TextEditPainter : BaseEditPainter { }

    public partial class ButtonEditPainter : TextEditPainter { }
}

namespace DevExpress.XtraEditors.Registrator
{
    public enum EditImageIndexes { TextEdit, ButtonEdit, PopupEdit, ComboBoxEdit, DateEdit, CheckEdit, MemoEdit }

    /// <summary>Registration of an editor type: its name, editor control and repository item types.</summary>
    public partial class EditorClassInfo
    {
        public EditorClassInfo(string name, Type editorType, Type propertiesType, Type viewInfoType, DevExpress.XtraEditors.Drawing.BaseEditPainter painter, bool designTimeVisible, EditImageIndexes imageIndex, Type accessibleType)
        {
            Name = name;
            EditorType = editorType;
            PropertiesType = propertiesType;
            ViewInfoType = viewInfoType;
            Painter = painter;
            DesignTimeVisible = designTimeVisible;
            ImageIndex = imageIndex;
            AccessibleType = accessibleType;
        }

        public EditorClassInfo(string name, Type editorType, Type propertiesType, Type viewInfoType, DevExpress.XtraEditors.Drawing.BaseEditPainter painter, bool designTimeVisible)
            : this(name, editorType, propertiesType, viewInfoType, painter, designTimeVisible, EditImageIndexes.TextEdit, null) { }

        public string Name { get; }
        public Type EditorType { get; }
        public Type PropertiesType { get; }
        public Type ViewInfoType { get; }
        public DevExpress.XtraEditors.Drawing.BaseEditPainter Painter { get; }
        public bool DesignTimeVisible { get; }
        public EditImageIndexes ImageIndex { get; }
        public Type AccessibleType { get; }
    }

    public partial class EditorClassInfoCollection : Collection<EditorClassInfo>
    {
        public bool Contains(string name) => this[name] != null;

        public EditorClassInfo this[string name] => this.FirstOrDefault(i => i.Name == name);

        internal RepositoryItem CreateRepositoryItem(string name)
        {
            var info = this[name];
            // The repository item class needs a public parameterless constructor, because
            // Activator.CreateInstance builds it. A registered name whose PropertiesType is null
            // gives null, and BaseEdit then falls back to CreateRepositoryItem.
            return info?.PropertiesType != null ? (RepositoryItem)Activator.CreateInstance(info.PropertiesType) : null;
        }

        internal BaseEdit CreateEditor(string name)
        {
            var info = this[name];
            // CreateEditor likewise builds EditorType with Activator.CreateInstance, so that type
            // needs a public parameterless constructor. A missing registration gives null, and
            // RepositoryItem.CreateEditor then returns a plain BaseEdit.
            return info?.EditorType != null ? (BaseEdit)Activator.CreateInstance(info.EditorType) : null;
        }
    }

    /// <summary>The registry of custom editor types (filled by RepositoryItem*.Register methods).</summary>
    public partial class EditorRegistrationInfo
    {
        public static EditorRegistrationInfo Default { get; } = new EditorRegistrationInfo();

        public EditorClassInfoCollection Editors { get; } = new EditorClassInfoCollection();
    }
}

namespace DevExpress.Accessibility
{
    /// <summary>Accessibility object of editors (only named in editor registrations).</summary>
    public partial class BaseAccessible { }

    public partial class PopupEditAccessible : BaseAccessible { }
}
