// Stand-in for the XAF application model generators (DevExpress.ExpressApp.Model.Core): builds the application model
// (BOModel, default views, navigation items, options, localization) from the business classes' types info and attributes.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Model.NodeGenerators;
using DevExpress.ExpressApp.SystemModule;

namespace DevExpress.ExpressApp.Model.Core
{
    /// <summary>Builds the application model. XafApplication.Setup calls Build once the modules have registered
    /// their types and extension interfaces.
    /// Not generated: list view sorting, the layout beyond Main and [DetailViewLayout] groups,
    /// creatable items, action nodes from the controllers, and the modules' ModelNodesGeneratorUpdaters.</summary>
    public static partial class ApplicationModelBuilder
    {
        /// <summary>Navigation group of classes marked [DefaultClassOptions] or [NavigationItem] without a group name.</summary>
        public const string DefaultNavigationGroup = "Default";

        /// <summary>Id of the localization group that lists the enumerations of the business members.</summary>
        public const string EnumsLocalizationGroup = "Enums";

        /// <summary>Builds the model for the given business classes (plus the persistent types the types info knows),
        /// with nodes implementing the extension interfaces registered in <paramref name="extenders"/>.</summary>
        public static IModelApplication Build(ITypesInfo typesInfo, IEnumerable<Type> businessClasses, ModelInterfaceExtenders extenders)
        {
            typesInfo = typesInfo ?? XafTypesInfo.Instance;
            ModelNodeProxyFactory.Extenders = extenders ?? new ModelInterfaceExtenders();
            // In this stub every node of the model is made eagerly, in one pass over the classes,
            // before Build returns; in XAF the model's node generators instead fill each node list
            // lazily, the first time it is read.
            var root = ModelNode.CreateDetachedNode(typeof(IModelApplication), "Application");
            var application = (IModelApplication)root;

            var classes = CollectClasses(typesInfo, businessClasses);
            var editors = new PropertyEditorRegistry();
            foreach (var typeInfo in classes)
                AddClass(application.BOModel, typeInfo, editors);
            foreach (var modelClass in application.BOModel.ToList())
                AddViews(application.Views, modelClass);
            foreach (var modelClass in application.BOModel.ToList())
            {
                modelClass.DefaultListView = application.Views[ModelNodeIdHelper.GetListViewId(modelClass.TypeInfo.Type)] as IModelListView;
                modelClass.DefaultDetailView = application.Views[ModelNodeIdHelper.GetDetailViewId(modelClass.TypeInfo.Type)] as IModelDetailView;
                modelClass.DefaultLookupListView = application.Views[ModelNodeIdHelper.GetLookupListViewId(modelClass.TypeInfo.Type)] as IModelListView;
            }
            AddNavigationItems(application, classes);
            AddLocalization(application, classes);
            ModelNodeProxyFactory.EnsureChildNodes(root, true);
            root.MarkBaseline();
            return application;
        }

        // ------------------------------------------------------------------ BOModel

        private static List<ITypeInfo> CollectClasses(ITypesInfo typesInfo, IEnumerable<Type> businessClasses)
        {
            var result = new List<ITypeInfo>();
            var seen = new HashSet<Type>();
            var candidates = (businessClasses ?? Enumerable.Empty<Type>()).Where(t => t != null).ToList();
            candidates.AddRange(typesInfo.PersistentTypes.Select(t => t.Type));
            foreach (var type in candidates)
            {
                if (type.IsGenericTypeDefinition || type.IsEnum || type.IsPrimitive || type == typeof(string)
                    || !(type.IsPublic || type.IsNestedPublic) || (type.IsAbstract && type.IsSealed))
                    continue;
                // Base classes first, so a class's BaseClass node exists when it is read.
                var chain = new List<Type>();
                for (var t = type.BaseType; t != null && t != typeof(object); t = t.BaseType)
                {
                    if (t.IsGenericTypeDefinition || t.IsGenericType)
                        continue;
                    var info = typesInfo.FindTypeInfo(t);
                    if (info != null && (info.IsPersistent || info.IsDomainComponent))
                        chain.Insert(0, t);
                }
                chain.Add(type);
                foreach (var t in chain)
                {
                    if (!seen.Add(t))
                        continue;
                    var info = typesInfo.FindTypeInfo(t);
                    if (info != null)
                        result.Add(info);
                }
            }
            return result;
        }

        private static void AddClass(IModelBOModel boModel, ITypeInfo typeInfo, PropertyEditorRegistry editors)
        {
            var modelClass = boModel.AddNode<IModelClass>(typeInfo.FullName);
            var node = (ModelNode)modelClass;
            node.SetValue<object>(nameof(IModelClass.TypeInfo), typeInfo);
            modelClass.Caption = DisplayName(typeInfo.Attributes) ?? SplitCompoundName(typeInfo.Name);
            var imageName = AttributeValue<string>(typeInfo.Attributes, "ImageNameAttribute", "ImageName");
            if (imageName != null)
                modelClass.ImageName = imageName;
            var defaultMember = typeInfo.DefaultMember;
            if (defaultMember != null)
                modelClass.DefaultProperty = defaultMember.Name;
            var captionFormat = AttributeValue<string>(typeInfo.Attributes, "ObjectCaptionFormatAttribute", "FormatString");
            if (captionFormat != null)
                modelClass.ObjectCaptionFormat = captionFormat;
            ApplyModelDefaults(node, typeInfo.Attributes);

            foreach (var memberInfo in typeInfo.OwnMembers)
            {
                if (memberInfo.IsPublic)
                    AddMember(modelClass, memberInfo, editors);
            }
        }

        private static void AddMember(IModelClass modelClass, IMemberInfo memberInfo, PropertyEditorRegistry editors)
        {
            var member = modelClass.OwnMembers.AddNode<IModelMember>(memberInfo.Name);
            var node = (ModelNode)member;
            var attributes = memberInfo.Attributes.ToList();
            node.SetValue<object>(nameof(IModelMember.MemberInfo), memberInfo);
            member.Caption = DisplayName(attributes) ?? SplitCompoundName(memberInfo.Name);
            var toolTip = AttributeValue<string>(attributes, "ToolTipAttribute", "ToolTip");
            if (toolTip != null)
                member.ToolTip = toolTip;
            var expression = (memberInfo as XafMemberInfo)?.Expression
                ?? AttributeValue<string>(attributes, "PersistentAliasAttribute", "AliasExpression")
                ?? AttributeValue<string>(attributes, "CalculatedAttribute", "Expression");
            if (!string.IsNullOrEmpty(expression))
                member.Expression = expression;
            var immediatePostData = FindAttribute(attributes, "ImmediatePostDataAttribute");
            if (immediatePostData != null)
                node.SetValue<object>(nameof(IModelCommonMemberViewItem.ImmediatePostData), ReadProperty(immediatePostData, "Value") ?? true);
            var dataSourceProperty = AttributeValue<string>(attributes, "DataSourcePropertyAttribute", "DataSourceProperty");
            if (dataSourceProperty != null)
                node.SetValue<object>(nameof(IModelCommonMemberViewItem.DataSourceProperty), dataSourceProperty);
            var dataSourceCriteria = AttributeValue<string>(attributes, "DataSourceCriteriaAttribute", "DataSourceCriteria");
            if (dataSourceCriteria != null)
                node.SetValue<object>(nameof(IModelCommonMemberViewItem.DataSourceCriteria), dataSourceCriteria);
            var editorType = editors.Resolve(memberInfo, AttributeValue<string>(attributes, "EditorAliasAttribute", "Alias"))
                ?? (memberInfo.IsList ? typeof(ListPropertyEditor) : null);
            if (editorType != null)
                member.PropertyEditorType = editorType;
            ApplyModelDefaults(node, attributes);
        }

        /// <summary>Stores the [ModelDefault(property, value)] values on the node (as text; read back converted) and the
        /// values that [ModelExportedValues] attributes export.</summary>
        private static void ApplyModelDefaults(ModelNode node, IEnumerable<Attribute> attributes)
        {
            foreach (var attribute in attributes.OfType<ModelDefaultAttribute>())
                node.SetSerializedValue(attribute.PropertyName, attribute.PropertyValue);
            foreach (var attribute in attributes.OfType<DevExpress.Persistent.Base.ModelExportedValuesAttribute>())
            {
                var values = new Dictionary<string, object>();
                attribute.FillValues(values);
                foreach (var value in values)
                    node.SetValue<object>(value.Key, value.Value);
            }
        }

        // ------------------------------------------------------------------ Views

        private static void AddViews(IModelViews views, IModelClass modelClass)
        {
            var type = modelClass.TypeInfo.Type;
            var typeAttributes = modelClass.TypeInfo.Attributes.ToList();
            var members = modelClass.AllMembers
                .Where(m => m.MemberInfo != null && m.MemberInfo.IsVisible)
                .ToList();

            var detailView = views.AddNode<IModelDetailView>(ModelNodeIdHelper.GetDetailViewId(type));
            detailView.ModelClass = modelClass;
            var layoutGroup = detailView.Layout.AddNode<IModelLayoutGroup>("Main");
            foreach (var member in members)
            {
                var item = detailView.Items.AddNode<IModelPropertyEditor>(member.Name);
                item.PropertyName = member.Name;
                if (member.MemberInfo.IsList)
                    item.View = AddNestedListView(views, modelClass, member);
                var keyMember = modelClass.TypeInfo.KeyMember;
                var isKey = member.MemberInfo.IsKey || (keyMember != null && keyMember.Name == member.Name);
                if (IsVisibleIn(member, "VisibleInDetailViewAttribute", !isKey))
                {
                    var layoutItem = LayoutGroupFor(layoutGroup, member).AddNode<IModelLayoutViewItem>(member.Name);
                    layoutItem.ViewItem = item;
                }
            }

            var listView = AddListView(views, ModelNodeIdHelper.GetListViewId(type), modelClass, members, "VisibleInListViewAttribute");
            listView.DetailView = detailView;
            var options = FindAttribute(typeAttributes, "DefaultListViewOptionsAttribute");
            if (options != null)
            {
                var masterDetailMode = ReadProperty(options, "MasterDetailMode");
                if (masterDetailMode != null)
                    listView.MasterDetailMode = (MasterDetailModeValue)ModelNodeBehavior.ConvertValue(masterDetailMode.ToString(), typeof(MasterDetailModeValue));
                if (ReadProperty(options, "AllowEdit") is bool allowEdit)
                    listView.AllowEdit = allowEdit;
            }
            if (ReadProperty(FindAttribute(typeAttributes, "ListViewFindPanelAttribute"), "ShowFindPanel") is bool showFindPanel && listView is IModelListViewShowFindPanel findPanel)
                findPanel.ShowFindPanel = showFindPanel;
            if (ReadProperty(FindAttribute(typeAttributes, "ListViewAutoFilterRowAttribute"), "ShowAutoFilterRow") is bool showAutoFilterRow)
                listView.ShowAutoFilterRow = showAutoFilterRow;
            if (listView is IModelListViewFilter filterView)
                AddFilters(filterView.Filters, typeAttributes);

            var lookupListView = AddListView(views, ModelNodeIdHelper.GetLookupListViewId(type), modelClass, members, "VisibleInLookupListViewAttribute");
            lookupListView.DetailView = detailView;
        }

        /// <summary>The layout group a member goes to: the group its [DetailViewLayout] names (made on first use), else Main.</summary>
        private static IModelLayoutGroup LayoutGroupFor(IModelLayoutGroup main, IModelMember member)
        {
            var layout = member.MemberInfo.FindAttribute<DetailViewLayoutAttribute>();
            if (layout == null || string.IsNullOrEmpty(layout.GroupId))
                return main;
            var id = layout.ColumnPosition.HasValue ? layout.ColumnPosition.Value + "_" + layout.GroupId : layout.GroupId;
            if (main[id] is IModelLayoutGroup existing)
                return existing;
            var group = main.AddNode<IModelLayoutGroup>(id);
            group.Caption = layout.Caption ?? layout.GroupId;
            group.ShowCaption = layout.Caption != null || layout.GroupType == LayoutGroupType.TabbedGroup;
            group.Index = layout.GroupIndex;
            ((ModelNode)group).SetValue<object>(nameof(DetailViewLayoutAttribute.GroupType), layout.GroupType);
            if (layout.ColumnPosition.HasValue)
                ((ModelNode)group).SetValue<object>(nameof(DetailViewLayoutAttribute.ColumnPosition), layout.ColumnPosition.Value);
            return group;
        }

        /// <summary>The list view a collection member shows in a detail view ("Contact_Tasks_ListView"), made once.</summary>
        private static IModelListView AddNestedListView(IModelViews views, IModelClass owner, IModelMember member)
        {
            var elementType = member.MemberInfo.ListElementType;
            var elementClass = elementType == null ? null : owner.Application?.BOModel?.GetClass(elementType);
            if (elementClass == null)
                return null;
            var id = ModelNodeIdHelper.GetNestedListViewId(owner.TypeInfo.Type, member.Name);
            if (views[id] is IModelListView existing)
                return existing;
            var elementMembers = elementClass.AllMembers.Where(m => m.MemberInfo != null && m.MemberInfo.IsVisible).ToList();
            // DetailView stays unset: it reads the element class's default detail view.
            return AddListView(views, id, elementClass, elementMembers, "VisibleInListViewAttribute");
        }

        private static IModelListView AddListView(IModelViews views, string id, IModelClass modelClass, List<IModelMember> members, string visibilityAttribute)
        {
            var listView = views.AddNode<IModelListView>(id);
            listView.ModelClass = modelClass;
            listView.EditorType = ListEditorDefaults.Find(modelClass.TypeInfo.Type);
            var index = 0;
            var defaultProperty = modelClass.DefaultProperty;
            foreach (var member in members)
            {
                if (member.MemberInfo.IsList)
                    continue;
                var column = listView.Columns.AddNode<IModelColumn>(member.Name);
                column.PropertyName = member.Name;
                var keyMember = modelClass.TypeInfo.KeyMember;
                var visibleByDefault = !member.MemberInfo.IsKey && (keyMember == null || keyMember.Name != member.Name);
                if (visibilityAttribute == "VisibleInLookupListViewAttribute")
                    visibleByDefault = defaultProperty == null ? visibleByDefault : member.Name == defaultProperty;
                column.Index = IsVisibleIn(member, visibilityAttribute, visibleByDefault) ? index++ : -1;
            }
            return listView;
        }

        private static void AddFilters(IModelListViewFilters filters, List<Attribute> typeAttributes)
        {
            foreach (var attribute in typeAttributes.Where(a => a.GetType().Name == "ListViewFilterAttribute"))
            {
                var id = ReadProperty(attribute, "Id") as string;
                if (string.IsNullOrEmpty(id))
                    continue;
                var filter = filters.AddNode<IModelListViewFilterItem>(id);
                filter.Caption = ReadProperty(attribute, "Caption") as string ?? id;
                filter.Criteria = ReadProperty(attribute, "Criteria") as string;
                filter.Description = ReadProperty(attribute, "Description") as string;
                filter.ImageName = ReadProperty(attribute, "ImageName") as string;
                if (ReadProperty(attribute, "Index") is int index && index != 0)
                    filter.Index = index;
                if (ReadProperty(attribute, "IsDefault") is bool isDefault && isDefault)
                    filters.CurrentFilter = filter;
            }
        }

        private static bool IsVisibleIn(IModelMember member, string attributeName, bool defaultValue)
        {
            var value = ReadProperty(FindAttribute(member.MemberInfo.Attributes, attributeName), "Value");
            return value is bool visible ? visible : defaultValue;
        }

        // ------------------------------------------------------------------ NavigationItems

        private static void AddNavigationItems(IModelApplication application, List<ITypeInfo> classes)
        {
            var root = ((IModelApplicationNavigationItems)application).NavigationItems;
            foreach (var typeInfo in classes)
            {
                var attributes = typeInfo.Attributes.ToList();
                var navigation = FindAttribute(attributes, "NavigationItemAttribute");
                string group;
                if (navigation != null)
                {
                    if (ReadProperty(navigation, "IsNavigationItem") is bool isItem && !isItem)
                        continue;
                    group = ReadProperty(navigation, "GroupName") as string ?? ReadProperty(navigation, "Caption") as string;
                }
                else if (FindAttribute(attributes, "DefaultClassOptionsAttribute") != null)
                {
                    group = null;
                }
                else
                {
                    continue;
                }
                if (string.IsNullOrEmpty(group))
                    group = DefaultNavigationGroup;
                var groupNode = root.Items[group] ?? root.Items.AddNode<IModelNavigationItem>(group);
                if (string.IsNullOrEmpty(((ModelNode)groupNode).GetValue<string>(nameof(IModelNavigationItem.Caption))))
                    groupNode.Caption = group;
                var view = application.Views[ModelNodeIdHelper.GetListViewId(typeInfo.Type)];
                if (view == null || groupNode.Items[view.Id] != null)
                    continue;
                var item = groupNode.Items.AddNode<IModelNavigationItem>(view.Id);
                item.View = view;
            }
            if (root.StartupNavigationItem == null)
                root.StartupNavigationItem = root.AllItems.FirstOrDefault(i => i.View != null);
        }

        // ------------------------------------------------------------------ Localization

        private static void AddLocalization(IModelApplication application, List<ITypeInfo> classes)
        {
            var enums = application.Localization[EnumsLocalizationGroup] ?? application.Localization.AddNode<IModelLocalizationGroup>(EnumsLocalizationGroup);
            enums.Name = EnumsLocalizationGroup;
            var enumTypes = new List<Type>();
            foreach (var typeInfo in classes)
            {
                foreach (var member in typeInfo.OwnMembers)
                {
                    var type = Nullable.GetUnderlyingType(member.MemberType) ?? member.MemberType;
                    if (type != null && type.IsEnum && !enumTypes.Contains(type))
                        enumTypes.Add(type);
                }
            }
            foreach (var enumType in enumTypes)
            {
                var group = enums.AddNode<IModelLocalizationGroup>(enumType.FullName);
                group.Name = enumType.FullName;
                foreach (var field in enumType.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    var item = group.AddNode<IModelLocalizationItem>(field.Name);
                    item.Name = field.Name;
                    item.Value = DisplayName(field.GetCustomAttributes(true).OfType<Attribute>()) ?? SplitCompoundName(field.Name);
                }
            }
        }

        // ------------------------------------------------------------------ attribute helpers

        private static string DisplayName(IEnumerable<Attribute> attributes)
        {
            var list = attributes.ToList();
            var name = list.OfType<XafDisplayNameAttribute>().FirstOrDefault()?.DisplayName
                ?? list.OfType<DisplayNameAttribute>().FirstOrDefault()?.DisplayName;
            return string.IsNullOrEmpty(name) ? null : name;
        }

        /// <summary>Finds an attribute by its type name, so attributes of other libraries need no reference.</summary>
        private static Attribute FindAttribute(IEnumerable<Attribute> attributes, string typeName) =>
            attributes?.FirstOrDefault(a => a.GetType().Name == typeName);

        private static object ReadProperty(Attribute attribute, string propertyName) =>
            attribute?.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance)?.GetValue(attribute, null);

        private static T AttributeValue<T>(IEnumerable<Attribute> attributes, string typeName, string propertyName) where T : class =>
            ReadProperty(FindAttribute(attributes, typeName), propertyName) as T;

        /// <summary>"FirstName" -> "First Name", as the default captions of classes and members.</summary>
        public static string SplitCompoundName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return name;
            var builder = new StringBuilder(name.Length + 8);
            for (var i = 0; i < name.Length; i++)
            {
                var c = name[i];
                if (i > 0 && char.IsUpper(c) && (char.IsLower(name[i - 1]) || (i + 1 < name.Length && char.IsLower(name[i + 1]) && char.IsUpper(name[i - 1]))))
                    builder.Append(' ');
                builder.Append(c == '_' ? ' ' : c);
            }
            return builder.ToString();
        }

        /// <summary>The property editor classes of the loaded assemblies, found by their [PropertyEditor] attributes.</summary>
        private sealed class PropertyEditorRegistry
        {
            private readonly List<KeyValuePair<PropertyEditorAttribute, Type>> registrations = new List<KeyValuePair<PropertyEditorAttribute, Type>>();

            /// <summary>The [PropertyEditor] registrations found in each assembly, scanned once per process:
            /// reading every type of a big assembly again for each application is slow under Mono.</summary>
            private static readonly System.Collections.Concurrent.ConcurrentDictionary<Assembly, KeyValuePair<PropertyEditorAttribute, Type>[]> ScannedAssemblies =
                new System.Collections.Concurrent.ConcurrentDictionary<Assembly, KeyValuePair<PropertyEditorAttribute, Type>[]>();

            public PropertyEditorRegistry()
            {
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (assembly.IsDynamic)
                        continue;
                    registrations.AddRange(ScannedAssemblies.GetOrAdd(assembly, Scan));
                }
            }

            private static KeyValuePair<PropertyEditorAttribute, Type>[] Scan(Assembly assembly)
            {
                var result = new List<KeyValuePair<PropertyEditorAttribute, Type>>();
                // Only an assembly that is (or references) the one declaring PropertyEditor can hold property editors.
                var editorAssembly = typeof(PropertyEditor).Assembly;
                if (assembly != editorAssembly && !ReferencesAssembly(assembly, editorAssembly.GetName().Name))
                    return result.ToArray();
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                catch (Exception)
                {
                    return result.ToArray();
                }
                foreach (var type in types)
                {
                    if (!type.IsClass || type.IsAbstract || !typeof(PropertyEditor).IsAssignableFrom(type))
                        continue;
                    foreach (var attribute in type.GetCustomAttributes(typeof(PropertyEditorAttribute), false).OfType<PropertyEditorAttribute>())
                        result.Add(new KeyValuePair<PropertyEditorAttribute, Type>(attribute, type));
                }
                return result.ToArray();
            }

            private static bool ReferencesAssembly(Assembly assembly, string name)
            {
                try
                {
                    return assembly.GetReferencedAssemblies().Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
                }
                catch (Exception)
                {
                    return true;
                }
            }

            /// <summary>The editor for an alias ([EditorAlias]) or, without one, the default editor of the member type;
            /// the product's own editors win over the stand-in's.</summary>
            public Type Resolve(IMemberInfo member, string alias)
            {
                if (!string.IsNullOrEmpty(alias))
                {
                    var byAlias = Prefer(registrations.Where(r => r.Key.Alias == alias).Select(r => r.Value))
                        ?? Prefer(registrations.Where(r => r.Value.Name == alias).Select(r => r.Value));
                    if (byAlias != null)
                        return byAlias;
                }
                var memberType = Nullable.GetUnderlyingType(member.MemberType) ?? member.MemberType;
                if (memberType == null)
                    return null;
                for (var t = memberType; t != null; t = t.BaseType)
                {
                    var exact = Prefer(registrations.Where(r => r.Key.IsDefaultEditor && r.Key.PropertyType == t).Select(r => r.Value));
                    if (exact != null)
                        return exact;
                }
                if (memberType.IsEnum)
                    return Prefer(registrations.Where(r => r.Key.IsDefaultEditor && r.Key.PropertyType == typeof(Enum)).Select(r => r.Value));
                return null;
            }

            private static Type Prefer(IEnumerable<Type> candidates)
            {
                var list = candidates.ToList();
                return list.LastOrDefault(t => t.Namespace == null || !t.Namespace.StartsWith("DevExpress", StringComparison.Ordinal)) ?? list.LastOrDefault();
            }
        }
    }
}
