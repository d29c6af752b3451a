// Stand-in for XAF view items and editors (DevExpress.ExpressApp.Editors): the platform-independent base classes
// the Win editors derive from, the editor attributes and enums; only the members Elledex (and the Win stand-ins) use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Utils;

namespace DevExpress.ExpressApp.Editors
{
    /// <summary>Visibility of a view item that an appearance rule hides.</summary>
    public enum ViewItemVisibility
    {
        Show,
        Hide,
        ShowEmptySpace
    }

    /// <summary>Whether a detail view shows its object read-only or editable.</summary>
    public enum ViewEditMode
    {
        View,
        Edit
    }

    /// <summary>What a list editor can select.</summary>
    public enum SelectionType
    {
        None = 0,
        FocusedObject = 1,
        MultipleSelection = 2,
        TemporarySelection = 4,
        Full = FocusedObject | MultipleSelection | TemporarySelection
    }

    /// <summary>A view item that needs the object space and application (set up before its control is created).</summary>
    public partial interface IComplexViewItem
    {
        void Setup(IObjectSpace objectSpace, XafApplication application);
    }

    /// <summary>An element of a composite view (detail/dashboard view) that owns one control.</summary>
    public abstract partial class ViewItem : IDisposable
    {
        private object currentObject;

        protected ViewItem(Type objectType, string id)
        {
            ObjectType = objectType;
            Id = id;
        }

        public string Id { get; }
        public Type ObjectType { get; }
        public virtual string Caption { get; set; }
        public object Control { get; private set; }
        public bool IsDisposed { get; private set; }

        /// <summary>The view that holds this item.</summary>
        public View View { get; private set; }

        public IModelViewItem Model { get; protected set; }

        public object CurrentObject
        {
            get => currentObject;
            set
            {
                if (ReferenceEquals(currentObject, value))
                    return;
                OnCurrentObjectChanging();
                currentObject = value;
                OnCurrentObjectChanged();
            }
        }

        public event EventHandler<EventArgs> ControlCreated;
        public event EventHandler<EventArgs> ControlCreating;
        public event EventHandler<EventArgs> CurrentObjectChanged;
        public event EventHandler Disposing;

        public void SetView(View view) => View = view;

        /// <summary>Creates the control once (CreateControlCore) and raises ControlCreated.</summary>
        public void CreateControl()
        {
            if (Control != null)
                return;
            ControlCreating?.Invoke(this, EventArgs.Empty);
            Control = CreateControlCore();
            OnControlCreated();
        }

        protected abstract object CreateControlCore();

        protected virtual void OnControlCreated()
        {
            ControlCreated?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnCurrentObjectChanging()
        {
        }

        protected virtual void OnCurrentObjectChanged()
        {
            CurrentObjectChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Re-reads the displayed data.</summary>
        public virtual void Refresh()
        {
        }

        /// <summary>Forgets the control (after the host disposed it, or to unhook events only).</summary>
        public virtual void BreakLinksToControl(bool unwireEventsOnly)
        {
            if (!unwireEventsOnly)
                Control = null;
        }

        /// <summary>Sets the control (for items whose control is created elsewhere).</summary>
        protected void SetControl(object control) => Control = control;

        public void Dispose()
        {
            if (IsDisposed)
                return;
            Disposing?.Invoke(this, EventArgs.Empty);
            Dispose(true);
            IsDisposed = true;
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                BreakLinksToControl(false);
            }
        }

        public override string ToString() => Id;
    }

    /// <summary>A view item that shows and edits one member of the current object.</summary>
    public abstract partial class PropertyEditor : ViewItem
    {
        private IMemberInfo memberInfo;

        protected PropertyEditor(Type objectType, IModelMemberViewItem model)
            : base(objectType, model?.Id)
        {
            Model = model;
            base.Model = model;
            if (model != null)
            {
                PropertyName = model.PropertyName;
                Caption = model.Caption;
                ImmediatePostData = model.ImmediatePostData;
                DisplayFormat = model.DisplayFormat;
                EditMask = model.EditMask;
            }
        }

        public new IModelMemberViewItem Model { get; }

        public string PropertyName { get; protected set; }
        public bool ImmediatePostData { get; set; }
        public string DisplayFormat { get; set; }
        public string EditMask { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>Edit permission: true when all entries are true.</summary>
        public BoolList AllowEdit { get; } = new BoolList();

        public IMemberInfo MemberInfo
        {
            get
            {
                if (memberInfo == null && ObjectType != null && !string.IsNullOrEmpty(PropertyName))
                    memberInfo = XafTypesInfo.Instance.FindTypeInfo(ObjectType)?.FindMember(PropertyName);
                return memberInfo;
            }
        }

        /// <summary>The member value of the current object.</summary>
        public object PropertyValue
        {
            get => CurrentObject == null || MemberInfo == null ? null : MemberInfo.GetValue(CurrentObject);
            set
            {
                if (CurrentObject != null && MemberInfo != null)
                    MemberInfo.SetValue(CurrentObject, value);
            }
        }

        /// <summary>The value shown by the control.</summary>
        public object ControlValue => GetControlValueCore();

        public event EventHandler<EventArgs> ValueRead;
        public event EventHandler<CancelEventArgs> ValueStoring;
        public event EventHandler<EventArgs> ValueStored;
        public event EventHandler<EventArgs> ControlValueChanged;

        /// <summary>Copies the member value into the control.</summary>
        public void ReadValue()
        {
            ReadValueCore();
            ValueRead?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Copies the control value into the member.</summary>
        public void WriteValue()
        {
            var args = new CancelEventArgs();
            ValueStoring?.Invoke(this, args);
            if (args.Cancel)
                return;
            WriteValueCore();
            ValueStored?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void ReadValueCore()
        {
        }

        protected virtual object GetControlValueCore() => PropertyValue;

        protected virtual void WriteValueCore()
        {
            PropertyValue = GetControlValueCore();
        }

        protected virtual void OnControlValueChanged()
        {
            ControlValueChanged?.Invoke(this, EventArgs.Empty);
            if (ImmediatePostData)
                WriteValue();
        }

        protected override void OnCurrentObjectChanged()
        {
            base.OnCurrentObjectChanged();
            if (Control != null)
                ReadValue();
        }

        protected override void OnControlCreated()
        {
            base.OnControlCreated();
            ReadValue();
        }

        public override void Refresh()
        {
            base.Refresh();
            if (Control != null)
                ReadValue();
        }
    }

    /// <summary>A property editor that shows a collection member as a nested list view.</summary>
    public partial class ListPropertyEditor : PropertyEditor, IComplexViewItem
    {
        private Frame frame;

        public ListPropertyEditor(Type objectType, IModelMemberViewItem model) : base(objectType, model)
        {
        }

        protected IObjectSpace ObjectSpace { get; private set; }
        protected XafApplication Application { get; private set; }

        /// <summary>The nested frame that shows the list view.</summary>
        public Frame Frame
        {
            get => frame;
            protected set
            {
                if (ReferenceEquals(frame, value))
                    return;
                frame = value;
                FrameChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public ListView ListView => Frame?.View as ListView;

        public event EventHandler<EventArgs> FrameChanged;

        public void Setup(IObjectSpace objectSpace, XafApplication application)
        {
            ObjectSpace = objectSpace;
            Application = application;
        }

        /// <summary>A nested frame (with the application's nested controllers) shows the member's list view
        /// (the model item's View) of the current object's collection; its template's control is the editor's control.</summary>
        protected override object CreateControlCore()
        {
            var member = MemberInfo;
            if (Application == null || member == null) return null;
            var id = (Model as IModelPropertyEditor)?.View?.Id ?? Application.FindListViewId(member.ListElementType);
            var nested = Application.CreateNestedFrame(this, TemplateContext.NestedFrame);
            var source = Application.CreatePropertyCollectionSource(ObjectSpace, ObjectType, CurrentObject, member, id);
            nested.CreateTemplate();
            nested.SetView(Application.CreateListView(id, source, false));
            Frame = nested;
            return nested.Template;
        }

        protected override void OnCurrentObjectChanged()
        {
            base.OnCurrentObjectChanged();
            (ListView?.CollectionSource as PropertyCollectionSource)?.SetMasterObject(CurrentObject);
        }
    }

    /// <summary>A view item that shows another view (in a nested frame) inside a dashboard or detail view.</summary>
    public partial class DashboardViewItem : ViewItem, IComplexViewItem
    {
        private Frame frame;

        public DashboardViewItem(IModelViewItem model, Type objectType) : base(objectType, model?.Id)
        {
            Model = model;
        }

        protected IObjectSpace ObjectSpace { get; private set; }
        protected XafApplication Application { get; private set; }

        public Frame Frame
        {
            get => frame;
            protected set
            {
                if (ReferenceEquals(frame, value))
                    return;
                frame = value;
                FrameChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>The view shown in the nested frame.</summary>
        public View InnerView => Frame?.View;

        public event EventHandler<EventArgs> FrameChanged;

        public void Setup(IObjectSpace objectSpace, XafApplication application)
        {
            ObjectSpace = objectSpace;
            Application = application;
        }

        protected override object CreateControlCore()
        {
            // Left out by the stand-in: create a nested frame, put the inner view in it and return its template control.
            return null;
        }
    }

    /// <summary>Shows the objects of a list view in a control.</summary>
    public abstract partial class ListEditor : IDisposable
    {
        private object dataSource;
        private object focusedObject;

        protected ListEditor()
        {
        }

        protected ListEditor(IModelListView model)
        {
            Model = model;
        }

        public IModelListView Model { get; private set; }
        public object Control { get; private set; }
        public string Name { get; set; }
        public bool AllowEdit { get; set; }
        public bool IsDisposed { get; private set; }

        /// <summary>The data source as a list (null when it is not a list).</summary>
        public IList List => dataSource as IList ?? (dataSource as IListSource)?.GetList();

        public object DataSource
        {
            get => dataSource;
            set
            {
                dataSource = value;
                AssignDataSourceToControl(value);
            }
        }

        public virtual SelectionType SelectionType => SelectionType.Full;

        public object FocusedObject
        {
            get => focusedObject;
            set
            {
                if (ReferenceEquals(focusedObject, value))
                    return;
                focusedObject = value;
                OnFocusedObjectChanged();
            }
        }

        public IList SelectedObjects => GetSelectedObjects();

        public event EventHandler ControlsCreated;
        public event EventHandler SelectionChanged;
        public event EventHandler FocusedObjectChanged;
        public event EventHandler<CancelEventArgs> FocusedObjectChanging;
        public event EventHandler ProcessSelectedItem;
        public event EventHandler ModelSaved;
        public event EventHandler ModelApplied;

        /// <summary>Creates the control once (CreateControlsCore), assigns the data source and raises ControlsCreated.</summary>
        public object CreateControls()
        {
            if (Control == null)
            {
                Control = CreateControlsCore();
                if (dataSource != null)
                    AssignDataSourceToControl(dataSource);
                OnControlsCreated();
            }
            return Control;
        }

        protected virtual object CreateControlsCore() => null;

        protected virtual void AssignDataSourceToControl(object dataSource)
        {
        }

        protected virtual void OnControlsCreated()
        {
            ControlsCreated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>The selected objects; the focused object when the editor has no own selection.</summary>
        public virtual IList GetSelectedObjects()
        {
            var list = new List<object>();
            if (FocusedObject != null)
                list.Add(FocusedObject);
            return list;
        }

        public virtual void Refresh()
        {
            if (Control != null)
                AssignDataSourceToControl(dataSource);
        }

        public virtual void ApplyModel()
        {
            ModelApplied?.Invoke(this, EventArgs.Empty);
        }

        public virtual void SaveModel()
        {
            ModelSaved?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Forgets the control (after the host disposed it).</summary>
        public virtual void BreakLinksToControls()
        {
            Control = null;
        }

        protected virtual void OnSelectionChanged()
        {
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnFocusedObjectChanged()
        {
            FocusedObjectChanged?.Invoke(this, EventArgs.Empty);
        }

        protected virtual bool OnFocusedObjectChanging()
        {
            var args = new CancelEventArgs();
            FocusedObjectChanging?.Invoke(this, args);
            return !args.Cancel;
        }

        protected virtual void OnProcessSelectedItem()
        {
            ProcessSelectedItem?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            if (IsDisposed)
                return;
            Dispose(true);
            IsDisposed = true;
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                BreakLinksToControls();
        }
    }

    /// <summary>A list editor that shows columns (from the list view model's Columns).</summary>
    public abstract partial class ColumnsListEditor : ListEditor
    {
        protected ColumnsListEditor(IModelListView model) : base(model)
        {
        }
    }

    /// <summary>Registers a property editor class for a member type (and, with an alias, for that editor name).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public partial class PropertyEditorAttribute : Attribute
    {
        public PropertyEditorAttribute(Type propertyType, bool isDefaultEditor) : this(propertyType, null, isDefaultEditor)
        {
        }

        public PropertyEditorAttribute(Type propertyType, string alias) : this(propertyType, alias, false)
        {
        }

        public PropertyEditorAttribute(Type propertyType, string alias, bool isDefaultEditor)
        {
            PropertyType = propertyType;
            Alias = alias;
            IsDefaultEditor = isDefaultEditor;
        }

        public Type PropertyType { get; }
        public string Alias { get; }
        public bool IsDefaultEditor { get; }
    }

    /// <summary>Registers a list editor class for an object type.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public partial class ListEditorAttribute : Attribute
    {
        public ListEditorAttribute(Type listElementType) : this(listElementType, false)
        {
        }

        public ListEditorAttribute(Type listElementType, bool isDefault)
        {
            ListElementType = listElementType;
            IsDefault = isDefault;
        }

        public Type ListElementType { get; }
        public bool IsDefault { get; }
    }
}
