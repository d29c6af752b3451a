// Stand-in for the DevExpress XAF WinForms editors (DevExpress.ExpressApp.Win.Editors): only the members Elledex calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;

namespace DevExpress.ExpressApp.Win.Editors
{
    /// <summary>
    /// A property editor whose control is a Windows Forms control; the value is bound to the
    /// control's <see cref="ControlBindingProperty"/>.
    /// </summary>
    public abstract partial class WinPropertyEditor : PropertyEditor
    {
        public WinPropertyEditor(Type objectType, IModelMemberViewItem model) : base(objectType, model)
        {
        }

        /// <summary>Name of the control property that shows the value ("Text" unless set otherwise).</summary>
        public string ControlBindingProperty { get; set; } = "Text";

        public new Control Control => base.Control as Control;

        private bool modified;

        /// <summary>Follows the control's value: a change of the user's is written to the member at once with
        /// ImmediatePostData (OnControlValueChanged), else when the user leaves the control or an action of the window runs.</summary>
        protected override void OnControlCreated()
        {
            base.OnControlCreated();
            var changed = Control?.GetType().GetEvent(ControlBindingProperty + "Changed");
            if (changed?.EventHandlerType == typeof(EventHandler))
                changed.AddEventHandler(Control, new EventHandler((s, e) =>
                {
                    var value = GetControlValueCore();
                    // The layout's binding shows null as DBNull; a read-only member takes no value.
                    if (Equals(value is DBNull ? null : value, PropertyValue) || MemberInfo?.IsReadOnly == true) return;
                    modified = true;
                    OnControlValueChanged();
                }));
            if (Control != null) Control.Leave += (s, e) => WritePendingValue();
        }

        /// <summary>Writes the value the user changed in the control, if it is not written yet.</summary>
        public void WritePendingValue()
        {
            if (modified) WriteValue();
        }

        /// <summary>The control's value in the member's type; an empty one is the member's empty value.</summary>
        protected override void WriteValueCore()
        {
            object value = GetControlValueCore();
            Type type = MemberInfo?.MemberType;
            if (type != null && !type.IsInstanceOfType(value))
                value = value is null or "" or DBNull ? (type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null)
                    : TypeDescriptor.GetConverter(type).ConvertFrom(value);
            PropertyValue = value;
            modified = false;
        }

        protected override void ReadValueCore()
        {
            modified = false;
            PropertyInfo property = FindBindingProperty();
            if (property != null && property.CanWrite)
            {
                object value = PropertyValue;
                if (property.PropertyType == typeof(string) && value != null && !(value is string))
                {
                    value = value.ToString();
                }
                property.SetValue(base.Control, value, null);
            }
        }

        protected override object GetControlValueCore()
        {
            PropertyInfo property = FindBindingProperty();
            return property != null && property.CanRead ? property.GetValue(base.Control, null) : null;
        }

        private PropertyInfo FindBindingProperty()
        {
            if (base.Control == null || string.IsNullOrEmpty(ControlBindingProperty))
            {
                return null;
            }
            return base.Control.GetType().GetProperty(ControlBindingProperty, BindingFlags.Public | BindingFlags.Instance);
        }
    }

    /// <summary>
    /// A property editor that shows a DevExpress editor; its settings live in a repository item
    /// that is also used for in-place editing in grids.
    /// </summary>
    public partial class DXPropertyEditor : WinPropertyEditor
    {
        public DXPropertyEditor(Type objectType, IModelMemberViewItem model) : base(objectType, model)
        {
            ControlBindingProperty = "EditValue";
        }

        public new BaseEdit Control => base.Control as BaseEdit;

        /// <summary>The repository item created for this editor (null until the control is created).</summary>
        public RepositoryItem RepositoryItem { get; private set; }

        protected virtual RepositoryItem CreateRepositoryItem() => null;

        protected virtual void SetupRepositoryItem(RepositoryItem item)
        {
        }

        /// <summary>Creates and sets up a new repository item for in-place editing.</summary>
        public RepositoryItem CreateRepositoryItemForInplaceEditing()
        {
            RepositoryItem item = CreateRepositoryItem();
            if (item != null)
            {
                SetupRepositoryItem(item);
            }
            return item;
        }

        protected override object CreateControlCore() => new TextEdit();

        protected override void OnControlCreated()
        {
            // The control's own settings are set up when they are of the editor's repository item type (or derive from it).
            var item = CreateRepositoryItem();
            RepositoryItem = item != null && (base.Control as BaseEdit)?.Properties is RepositoryItem own && item.GetType().IsInstanceOfType(own) ? own : item;
            if (RepositoryItem != null)
            {
                SetupRepositoryItem(RepositoryItem);
            }
            base.OnControlCreated();
        }
    }

    /// <summary>Text box for strings.</summary>
    public partial class StringEdit : TextEdit
    {
        public StringEdit()
        {
        }
    }

    public partial class RepositoryItemStringEdit : RepositoryItemTextEdit
    {
    }

    public partial class StringPropertyEditor : DXPropertyEditor
    {
        public StringPropertyEditor(Type objectType, IModelMemberViewItem model) : base(objectType, model)
        {
        }

        public new StringEdit Control => base.Control as StringEdit;

        protected override object CreateControlCore() => new StringEdit();

        protected override RepositoryItem CreateRepositoryItem() => new RepositoryItemStringEdit();
    }

    /// <summary>Date editor with a time part.</summary>
    public partial class DateTimeEdit : DateEdit
    {
    }

    public partial class RepositoryItemDateTimeEdit : RepositoryItemDateEdit
    {
    }

    public partial class DatePropertyEditor : DXPropertyEditor
    {
        public DatePropertyEditor(Type objectType, IModelMemberViewItem model) : base(objectType, model)
        {
        }

        public new DateTimeEdit Control => base.Control as DateTimeEdit;

        protected override object CreateControlCore() => new DateTimeEdit();

        protected override RepositoryItem CreateRepositoryItem() => new RepositoryItemDateTimeEdit();
    }

    /// <summary>Combo box listing the values of an enumeration; its settings are a RepositoryItemEnumEdit.</summary>
    public partial class EnumEdit : ImageComboBoxEdit
    {
        public new RepositoryItemEnumEdit Properties => (RepositoryItemEnumEdit)base.Properties;

        protected override RepositoryItem CreateRepositoryItem() => new RepositoryItemEnumEdit();

        public override string EditorTypeName => "EnumEdit";
    }

    public partial class RepositoryItemEnumEdit : RepositoryItemImageComboBox
    {
    }

    public partial class EnumPropertyEditor : DXPropertyEditor
    {
        public EnumPropertyEditor(Type objectType, IModelMemberViewItem model) : base(objectType, model)
        {
        }

        public new EnumEdit Control => base.Control as EnumEdit;

        protected override object CreateControlCore() => new EnumEdit();

        protected override RepositoryItem CreateRepositoryItem() => new RepositoryItemEnumEdit();

        /// <summary>One item per value of the member's enumeration with its caption and image (EnumDescriptor); the
        /// images are in SmallImages under their names.</summary>
        protected override void SetupRepositoryItem(RepositoryItem item)
        {
            base.SetupRepositoryItem(item);
            var type = MemberInfo?.MemberType;
            if (!(item is RepositoryItemImageComboBox combo) || type == null || !(Nullable.GetUnderlyingType(type) ?? type).IsEnum) return;
            var descriptor = new EnumDescriptor(type);
            var images = new ImageList();
            combo.Items.Clear();
            foreach (var value in descriptor.Values)
            {
                var image = descriptor.GetImageInfo(value);
                if (!image.IsEmpty && !images.Images.ContainsKey(image.ImageName)) images.Images.Add(image.ImageName, image.Image);
                combo.Items.Add(new DevExpress.XtraEditors.Controls.ImageComboBoxItem(descriptor.GetCaption(value), value, image.IsEmpty ? -1 : images.Images.IndexOfKey(image.ImageName)));
            }
            combo.SmallImages = images;
        }
    }

    /// <summary>Editor that picks a referenced object from a drop-down list.</summary>
    public partial class LookupEdit : TextEdit
    {
        /// <summary>The open drop-down form, null while the list is closed.</summary>
        public Form PopupForm { get; protected set; }

        /// <summary>Raised after the drop-down list has opened.</summary>
        public event EventHandler Popup;

        /// <summary>Opens <paramref name="popupForm"/> as the drop-down list.</summary>
        public void ShowPopup(Form popupForm)
        {
            ClosePopup();
            PopupForm = popupForm;
            if (popupForm == null)
            {
                return;
            }
            popupForm.FormClosed += (sender, e) =>
            {
                if (PopupForm == sender)
                {
                    PopupForm = null;
                }
            };
            popupForm.Show(FindForm());
            OnPopup(EventArgs.Empty);
        }

        public void ClosePopup()
        {
            Form form = PopupForm;
            PopupForm = null;
            form?.Close();
        }

        protected virtual void OnPopup(EventArgs e) => Popup?.Invoke(this, e);
    }

    public partial class LookupPropertyEditor : DXPropertyEditor
    {
        public LookupPropertyEditor(Type objectType, IModelMemberViewItem model) : base(objectType, model)
        {
        }

        public new LookupEdit Control => base.Control as LookupEdit;

        protected override object CreateControlCore() => new LookupEdit();
    }

    /// <summary>Base of the WinForms list editors that show columns.</summary>
    public abstract partial class WinColumnsListEditor : ListEditor
    {
        protected WinColumnsListEditor(IModelListView model) : base(model)
        {
        }

        /// <summary>Whether a double click (or Enter) opens the focused object.</summary>
        public bool ProcessSelectedItemByDoubleClick { get; set; } = true;

        /// <summary>The editor's columns, one per shown property.</summary>
        public IList<WinGridColumnWrapper> Columns { get; } = new List<WinGridColumnWrapper>();
    }

    /// <summary>Connects a grid column with the property it shows.</summary>
    public partial class WinGridColumnWrapper
    {
        public WinGridColumnWrapper(DevExpress.XtraGrid.Columns.GridColumn column)
        {
            Column = column;
        }

        public DevExpress.XtraGrid.Columns.GridColumn Column { get; }

        /// <summary>The name of the shown property (the column's field name).</summary>
        public string PropertyName => Column?.FieldName;
    }

    /// <summary>The grid view used by <see cref="GridListEditor"/>.</summary>
    public partial class XafGridView : GridView
    {
    }

    /// <summary>List editor that shows the objects in a grid.</summary>
    public partial class GridListEditor : WinColumnsListEditor
    {
        public GridListEditor(IModelListView model) : base(model)
        {
        }

        public GridListEditor() : this(null)
        {
        }

        public GridControl Grid { get; private set; }

        public XafGridView GridView { get; private set; }

        public ColumnView ColumnView => GridView;

        /// <summary>Raised before an editor opens in a read-only cell; handlers may refuse it.</summary>
        public event EventHandler<ShowingReadOnlyEditorEventArgs> ShowingReadOnlyEditor;

        protected virtual void OnShowingReadOnlyEditor(ShowingReadOnlyEditorEventArgs e) => ShowingReadOnlyEditor?.Invoke(this, e);

        /// <summary>The grid with one column per model column (hidden below index 0), wrapped in Columns.</summary>
        protected override object CreateControlsCore()
        {
            Grid = new GridControl();
            GridView = new XafGridView();
            Grid.MainView = GridView;
            GridView.FocusedRowObjectChanged += (s, e) => FocusedObject = e.Row;
            foreach (var c in Model?.Columns?.Where(c => !string.IsNullOrEmpty(c.PropertyName)).ToList() ?? new List<IModelColumn>())
            {
                var column = GridView.Columns.AddVisible(c.PropertyName, c.Caption);
                column.Visible = (c.Index ?? 0) >= 0;
                column.VisibleIndex = c.Index ?? 0;
                Columns.Add(new WinGridColumnWrapper(column));
            }
            SetUpRows();
            return Grid;
        }

        protected override void AssignDataSourceToControl(object dataSource)
        {
            if (Grid != null) Grid.DataSource = ReadableRows(dataSource);
        }
    }

    public partial class ShowingReadOnlyEditorEventArgs : EventArgs
    {
        public ShowingReadOnlyEditorEventArgs(object currentObject)
        {
            CurrentObject = currentObject;
        }

        public object CurrentObject { get; }

        public bool CanShowReadOnlyEditor { get; set; } = true;
    }
}
