// Stand-in for the XAF application model (DevExpress.ExpressApp.Model): the IModel* node interfaces with the
// members Elledex reads, the model attributes and the interface extenders; only what Elledex uses.
// Nobody implements the IModel* interfaces directly: a later step implements them with a property-bag proxy
// (Castle.Core DynamicProxy over DevExpress.ExpressApp.Model.Core.ModelNode, whose GetValue/SetValue hold the values).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using DevExpress.ExpressApp.DC;

namespace DevExpress.ExpressApp.Model
{
    /// <summary>A node of the application model.</summary>
    public partial interface IModelNode
    {
        string Id { get; }
        IModelNode Parent { get; }
        IModelApplication Application { get; }
        int? Index { get; set; }
        int NodeCount { get; }
        IModelNode GetNode(int index);
        IModelNode GetNode(string id);
        T GetNode<T>(string id) where T : IModelNode;
        T AddNode<T>() where T : IModelNode;
        T AddNode<T>(string id) where T : IModelNode;
        T GetValue<T>(string name);
        void SetValue<T>(string name, T value);
        bool HasValue(string name);
        void ClearValue(string name);
        void Remove();
    }

    /// <summary>A model node list with child nodes of type T.</summary>
    public partial interface IModelList<T> : IList<T> where T : IModelNode
    {
        T this[string id] { get; }
    }

    /// <summary>The root node of the application model.</summary>
    public partial interface IModelApplication : IModelNode
    {
        string Title { get; set; }
        string Subtitle { get; set; }
        string Company { get; set; }
        string Description { get; set; }
        string Copyright { get; set; }
        string Logo { get; set; }
        string VersionFormat { get; set; }
        string AboutInfoString { get; set; }
        string PreferredLanguage { get; set; }
        string CurrentAspect { get; }
        IModelViews Views { get; }
        IModelBOModel BOModel { get; }
        IModelOptions Options { get; }
        IModelLocalization Localization { get; }
        IModelActions ActionDesign { get; }
    }

    /// <summary>Application-wide options.</summary>
    public partial interface IModelOptions : IModelNode
    {
        bool LookupSmallCollectionItemCount { get; set; }
        int DataAccessModeCount { get; set; }
        string UIType { get; set; }
    }

    /// <summary>The Views node.</summary>
    public partial interface IModelViews : IModelNode, IModelList<IModelView>
    {
    }

    /// <summary>A view node.</summary>
    public partial interface IModelView : IModelNode
    {
        new string Id { get; set; }
        string Caption { get; set; }
        string ImageName { get; set; }
        bool AllowEdit { get; set; }
    }

    /// <summary>A dashboard view node.</summary>
    public partial interface IModelDashboardView : IModelView
    {
    }

    /// <summary>A list or detail view node (a view of one business class).</summary>
    public partial interface IModelObjectView : IModelView
    {
        IModelClass ModelClass { get; set; }
        bool AllowDelete { get; set; }
        bool AllowNew { get; set; }
    }

    /// <summary>A list view node.</summary>
    public partial interface IModelListView : IModelObjectView
    {
        IModelColumns Columns { get; }
        IModelDetailView DetailView { get; set; }
        Type EditorType { get; set; }
        string Criteria { get; set; }
        string Filter { get; set; }
        string GroupSummary { get; set; }
        bool IsGroupPanelVisible { get; set; }
        bool IsFooterVisible { get; set; }
        bool AutoExpandAllGroups { get; set; }
        bool ShowAutoFilterRow { get; set; }
        bool FilterEnabled { get; set; }
        CollectionSourceDataAccessMode DataAccessMode { get; set; }
        MasterDetailModeValue MasterDetailMode { get; set; }
        string MasterDetailView { get; set; }
        IModelSorting Sorting { get; }
    }

    /// <summary>Master/detail setting of a list view node.</summary>
    public enum MasterDetailModeValue
    {
        ListViewOnly,
        ListViewAndDetailView
    }

    /// <summary>A detail view node.</summary>
    public partial interface IModelDetailView : IModelObjectView
    {
        IModelViewItems Items { get; }
        IModelViewLayout Layout { get; }
    }

    /// <summary>The Items node of a detail view.</summary>
    public partial interface IModelViewItems : IModelNode, IModelList<IModelViewItem>
    {
    }

    /// <summary>A view item node.</summary>
    public partial interface IModelViewItem : IModelNode
    {
        new string Id { get; set; }
        string Caption { get; set; }
        string ToolTip { get; set; }
    }

    /// <summary>Common settings of columns and property editors bound to a member.</summary>
    public partial interface IModelCommonMemberViewItem : IModelNode
    {
        string Caption { get; set; }
        string ToolTip { get; set; }
        string DisplayFormat { get; set; }
        string EditMask { get; set; }
        Type PropertyEditorType { get; set; }
        string PredefinedValues { get; set; }
        bool AllowEdit { get; set; }
        bool ImmediatePostData { get; set; }
        int MaxLength { get; set; }
        string LookupProperty { get; set; }
        string DataSourceProperty { get; set; }
        string DataSourceCriteria { get; set; }
        string RowCount { get; set; }
        string ImageName { get; set; }
    }

    /// <summary>A view item bound to a member (a column or a property editor).</summary>
    public partial interface IModelMemberViewItem : IModelViewItem, IModelCommonMemberViewItem
    {
        new string Caption { get; set; }
        new string ToolTip { get; set; }
        string PropertyName { get; set; }
        IModelMember ModelMember { get; }
        IModelView View { get; set; }
        int Width { get; set; }
    }

    /// <summary>A property editor node of a detail view.</summary>
    public partial interface IModelPropertyEditor : IModelMemberViewItem
    {
    }

    /// <summary>The Columns node of a list view.</summary>
    public partial interface IModelColumns : IModelNode, IModelList<IModelColumn>
    {
    }

    /// <summary>A list view column node.</summary>
    public partial interface IModelColumn : IModelMemberViewItem
    {
        int SortIndex { get; set; }
        ColumnSortOrder SortOrder { get; set; }
        int GroupIndex { get; set; }
        string GroupInterval { get; set; }
    }

    /// <summary>Sort order of a column.</summary>
    public enum ColumnSortOrder
    {
        None,
        Ascending,
        Descending
    }

    /// <summary>The Sorting node of a list view.</summary>
    public partial interface IModelSorting : IModelNode, IModelList<IModelSortProperty>
    {
    }

    /// <summary>A sort property node.</summary>
    public partial interface IModelSortProperty : IModelNode
    {
        new string Id { get; set; }
        string PropertyName { get; set; }
        ColumnSortOrder Direction { get; set; }
    }

    /// <summary>The BOModel node.</summary>
    public partial interface IModelBOModel : IModelNode, IModelList<IModelClass>
    {
        IModelClass GetClass(Type type);
    }

    /// <summary>A business class node.</summary>
    public partial interface IModelClass : IModelNode
    {
        string Name { get; }
        string Caption { get; set; }
        string ShortName { get; }
        string ImageName { get; set; }
        ITypeInfo TypeInfo { get; }
        IModelClass BaseClass { get; }
        IModelListView DefaultListView { get; set; }
        IModelDetailView DefaultDetailView { get; set; }
        IModelListView DefaultLookupListView { get; set; }
        string DefaultProperty { get; set; }
        string ObjectCaptionFormat { get; set; }
        IModelBOModelClassMembers OwnMembers { get; }
        IModelList<IModelMember> AllMembers { get; }
        IModelMember FindMember(string memberName);
    }

    /// <summary>The OwnMembers node of a class.</summary>
    public partial interface IModelBOModelClassMembers : IModelNode, IModelList<IModelMember>
    {
    }

    /// <summary>A business class member node.</summary>
    public partial interface IModelMember : IModelNode
    {
        string Name { get; }
        string Caption { get; set; }
        string ToolTip { get; set; }
        Type Type { get; }
        string DisplayFormat { get; set; }
        string EditMask { get; set; }
        Type PropertyEditorType { get; set; }
        IMemberInfo MemberInfo { get; }
        IModelClass ModelClass { get; }
        bool AllowEdit { get; set; }
        bool IsCalculated { get; }
        string Expression { get; set; }
    }

    /// <summary>The Localization node.</summary>
    public partial interface IModelLocalization : IModelNode, IModelList<IModelLocalizationGroup>
    {
    }

    /// <summary>A group of localization items (or the Localization node itself).</summary>
    public partial interface IModelLocalizationItemBase : IModelNode
    {
        string Name { get; set; }
    }

    /// <summary>A localization group node.</summary>
    public partial interface IModelLocalizationGroup : IModelLocalizationItemBase, IModelList<IModelLocalizationItemBase>
    {
    }

    /// <summary>A localized string node.</summary>
    public partial interface IModelLocalizationItem : IModelLocalizationItemBase
    {
        string Value { get; set; }
    }

    /// <summary>The ActionDesign node.</summary>
    public partial interface IModelActions : IModelNode
    {
        IModelList<IModelAction> Actions { get; }
    }

    /// <summary>An action node.</summary>
    public partial interface IModelAction : IModelNode
    {
        new string Id { get; }
        string Caption { get; set; }
        string ImageName { get; set; }
        string ToolTip { get; set; }
        string Shortcut { get; set; }
    }

    /// <summary>The Layout node of a detail view.</summary>
    public partial interface IModelViewLayout : IModelNode, IModelList<IModelViewLayoutElement>
    {
    }

    /// <summary>An element of a detail view layout.</summary>
    public partial interface IModelViewLayoutElement : IModelNode
    {
        new string Id { get; set; }
    }

    /// <summary>A layout group node.</summary>
    public partial interface IModelLayoutGroup : IModelViewLayoutElement, IModelList<IModelViewLayoutElement>
    {
        string Caption { get; set; }
        bool ShowCaption { get; set; }
        FlowDirection Direction { get; set; }
    }

    /// <summary>A layout item bound to a view item.</summary>
    public partial interface IModelLayoutViewItem : IModelViewLayoutElement
    {
        IModelViewItem ViewItem { get; set; }
    }

    /// <summary>Direction of a layout group.</summary>
    public enum FlowDirection
    {
        Horizontal,
        Vertical
    }

    /// <summary>Decides whether a model node property is visible in the model editor.</summary>
    public partial interface IModelIsVisible
    {
        bool IsVisible(IModelNode node, string propertyName);
    }

    /// <summary>A module that adds interfaces to model nodes.</summary>
    public partial interface IModelExtender
    {
        void ExtendModelInterfaces(ModelInterfaceExtenders extenders);
    }

    /// <summary>The list of (node interface, extension interface) pairs modules register.</summary>
    public partial class ModelInterfaceExtenders
    {
        private readonly List<KeyValuePair<Type, Type>> extenders = new List<KeyValuePair<Type, Type>>();

        public void Add<TExtendedInterface, TExtenderInterface>()
            where TExtendedInterface : IModelNode
            where TExtenderInterface : IModelNode
        {
            Add(typeof(TExtendedInterface), typeof(TExtenderInterface));
        }

        public void Add(Type extendedInterface, Type extenderInterface)
        {
            if (extendedInterface == null || extenderInterface == null)
                return;
            var pair = new KeyValuePair<Type, Type>(extendedInterface, extenderInterface);
            if (!extenders.Contains(pair))
                extenders.Add(pair);
        }

        /// <summary>The interfaces registered to extend the given node interface.</summary>
        public IList<Type> GetInterfaceExtenders(Type extendedInterface)
        {
            var result = new List<Type>();
            foreach (var pair in extenders)
            {
                if (pair.Key == extendedInterface)
                    result.Add(pair.Value);
            }
            return result;
        }

        /// <summary>All registered pairs (extended interface, extension interface).</summary>
        public IEnumerable<KeyValuePair<Type, Type>> Items => extenders;
    }

    /// <summary>Sets a default value of a model node property for a class or member.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true, Inherited = true)]
    public partial class ModelDefaultAttribute : Attribute
    {
        public ModelDefaultAttribute(string propertyName, string propertyValue)
        {
            PropertyName = propertyName;
            PropertyValue = propertyValue;
        }

        public string PropertyName { get; }
        public string PropertyValue { get; }
    }

    /// <summary>Size of a string member in the database (-1: unlimited).</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true)]
    public partial class FieldSizeAttribute : Attribute
    {
        public const int Unlimited = -1;
        public const int DefaultSize = 100;

        public FieldSizeAttribute(int size)
        {
            Size = size;
        }

        public int Size { get; }
    }

    /// <summary>Position of a member in a two-column detail view layout.</summary>
    public enum LayoutColumnPosition
    {
        Left,
        Right
    }

    /// <summary>Kind of a layout group made by [DetailViewLayout].</summary>
    public enum LayoutGroupType
    {
        SimpleEditorsGroup,
        TabbedGroup
    }

    /// <summary>Puts a member into a group of the default detail view layout: a named group (groupId), or a
    /// captioned group in the left or right column.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    public partial class DetailViewLayoutAttribute : Attribute
    {
        public DetailViewLayoutAttribute(string groupId) : this(groupId, LayoutGroupType.SimpleEditorsGroup, 0)
        {
        }

        public DetailViewLayoutAttribute(string groupId, int groupIndex) : this(groupId, LayoutGroupType.SimpleEditorsGroup, groupIndex)
        {
        }

        public DetailViewLayoutAttribute(string groupId, LayoutGroupType groupType, int groupIndex)
        {
            GroupId = groupId;
            GroupType = groupType;
            GroupIndex = groupIndex;
        }

        public DetailViewLayoutAttribute(LayoutColumnPosition columnPosition, string caption) : this(columnPosition, caption, LayoutGroupType.SimpleEditorsGroup, 0)
        {
        }

        public DetailViewLayoutAttribute(LayoutColumnPosition columnPosition, string caption, int groupIndex) : this(columnPosition, caption, LayoutGroupType.SimpleEditorsGroup, groupIndex)
        {
        }

        public DetailViewLayoutAttribute(LayoutColumnPosition columnPosition, string caption, LayoutGroupType groupType, int groupIndex)
        {
            ColumnPosition = columnPosition;
            Caption = caption;
            GroupId = caption;
            GroupType = groupType;
            GroupIndex = groupIndex;
        }

        /// <summary>Id of the layout group (the caption for the column-position constructors).</summary>
        public string GroupId { get; }
        public string Caption { get; }
        public LayoutColumnPosition? ColumnPosition { get; }
        public LayoutGroupType GroupType { get; }
        public int GroupIndex { get; }
    }
}
