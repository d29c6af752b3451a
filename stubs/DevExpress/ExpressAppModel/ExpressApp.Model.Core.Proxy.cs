// Stand-in for the XAF model node implementation (DevExpress.ExpressApp.Model.Core): a Castle.Core DynamicProxy
// factory that implements any IModel* interface (plus its registered extension interfaces) over ModelNode's value bag.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Castle.DynamicProxy;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.SystemModule;

namespace DevExpress.ExpressApp.Model.Core
{
    /// <summary>Creates model nodes: a subclass of ModelNode (ModelApplicationBase for the root) that implements
    /// the requested model interface and every interface registered to extend it.</summary>
    public static partial class ModelNodeProxyFactory
    {
        private static readonly ProxyGenerator Generator = new ProxyGenerator();
        private static readonly ModelNodeInterceptor Interceptor = new ModelNodeInterceptor();
        private static readonly Dictionary<Type, Type[]> InterfaceCache = new Dictionary<Type, Type[]>();
        private static readonly object Sync = new object();
        private static ModelInterfaceExtenders extenders = new ModelInterfaceExtenders();

        /// <summary>Extension interfaces every model gets (the system module's own extenders).</summary>
        private static readonly KeyValuePair<Type, Type>[] BuiltInExtenders =
        {
            new KeyValuePair<Type, Type>(typeof(IModelApplication), typeof(IModelApplicationNavigationItems)),
            new KeyValuePair<Type, Type>(typeof(IModelListView), typeof(IModelListViewFilter)),
            new KeyValuePair<Type, Type>(typeof(IModelListView), typeof(IModelListViewShowFindPanel)),
        };

        /// <summary>The extension interfaces the modules registered (ModuleBase.ExtendModelInterfaces).
        /// Nodes created after setting it implement them.</summary>
        public static ModelInterfaceExtenders Extenders
        {
            get => extenders;
            set
            {
                lock (Sync)
                {
                    extenders = value ?? new ModelInterfaceExtenders();
                    InterfaceCache.Clear();
                }
            }
        }

        /// <summary>True for the types a model node can be created for: interfaces derived from IModelNode
        /// and the IModelList&lt;T&gt; lists.</summary>
        public static bool IsNodeInterface(Type type)
        {
            if (type == null || !type.IsInterface)
                return false;
            if (typeof(IModelNode).IsAssignableFrom(type))
                return true;
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IModelList<>);
        }

        /// <summary>Creates a node object implementing the given model interface (no id, no parent).</summary>
        public static ModelNode CreateNode(Type nodeInterface)
        {
            if (nodeInterface == null)
                return null;
            if (nodeInterface.IsClass && typeof(ModelNode).IsAssignableFrom(nodeInterface))
                return (ModelNode)Activator.CreateInstance(nodeInterface);
            if (!nodeInterface.IsInterface)
                return null;
            var baseClass = typeof(IModelApplication).IsAssignableFrom(nodeInterface) ? typeof(ModelApplicationBase) : typeof(ModelNode);
            var node = (ModelNode)Generator.CreateClassProxy(baseClass, GetNodeInterfaces(nodeInterface), ProxyGenerationOptions.Default, Interceptor);
            node.NodeType = nodeInterface;
            return node;
        }

        /// <summary>The interfaces a node of the given interface implements: the interface itself and the
        /// extension interfaces registered for it or for any of its base interfaces (transitively).</summary>
        public static Type[] GetNodeInterfaces(Type nodeInterface)
        {
            lock (Sync)
            {
                if (InterfaceCache.TryGetValue(nodeInterface, out var cached))
                    return cached;
                var pairs = BuiltInExtenders.Concat(extenders.Items).ToList();
                var result = new List<Type> { nodeInterface };
                var pending = new Queue<Type>(result);
                while (pending.Count > 0)
                {
                    var current = pending.Dequeue();
                    var implemented = new HashSet<Type>(current.GetInterfaces()) { current };
                    foreach (var pair in pairs)
                    {
                        if (implemented.Contains(pair.Key) && pair.Value.IsInterface && !result.Contains(pair.Value))
                        {
                            result.Add(pair.Value);
                            pending.Enqueue(pair.Value);
                        }
                    }
                }
                var array = result.ToArray();
                InterfaceCache[nodeInterface] = array;
                return array;
            }
        }

        /// <summary>Creates the child nodes of all node-typed read-only properties (recursively), as a loaded model
        /// has them, so that code looking for child nodes by id (e.g. Nodes.First(n => n.Id == "UserSettings")) finds them.</summary>
        public static void EnsureChildNodes(ModelNode node, bool recursive)
        {
            if (node == null)
                return;
            EnsureChildNodes(node, recursive, new HashSet<Type>());
        }

        private static void EnsureChildNodes(ModelNode node, bool recursive, HashSet<Type> path)
        {
            var nodeType = node.NodeType;
            if (nodeType != null && !path.Add(nodeType))
                return;
            try
            {
                foreach (var property in GetChildNodeProperties(node))
                    ModelNodeBehavior.GetOrCreateChild(node, property.Name, property.PropertyType);
                if (recursive)
                {
                    foreach (var child in node.Nodes.ToList())
                        EnsureChildNodes(child, true, path);
                }
            }
            finally
            {
                if (nodeType != null)
                    path.Remove(nodeType);
            }
        }

        private static readonly System.Collections.Concurrent.ConcurrentDictionary<Type, PropertyInfo[]> ChildPropertyCache =
            new System.Collections.Concurrent.ConcurrentDictionary<Type, PropertyInfo[]>();

        /// <summary>The read-only properties of the node's interfaces whose value is a child node.</summary>
        internal static IEnumerable<PropertyInfo> GetChildNodeProperties(ModelNode node) =>
            ChildPropertyCache.GetOrAdd(node.GetType(), type => GetChildNodeProperties(type).ToArray());

        private static IEnumerable<PropertyInfo> GetChildNodeProperties(Type nodeClass)
        {
            var seen = new HashSet<string>();
            var ownInterfaces = new HashSet<Type>(typeof(ModelNode).GetInterfaces());
            foreach (var iface in nodeClass.GetInterfaces())
            {
                // IModelNode's members (Parent, Application, ...) are ModelNode's own, not child nodes.
                if (ownInterfaces.Contains(iface))
                    continue;
                if (!typeof(IModelNode).IsAssignableFrom(iface) && !(iface.IsGenericType && iface.GetGenericTypeDefinition() == typeof(IModelList<>)))
                    continue;
                foreach (var property in iface.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    if (property.CanWrite || property.GetIndexParameters().Length > 0 || !IsNodeInterface(property.PropertyType))
                        continue;
                    if (ModelNodeBehaviors.Find(iface, property.Name) != null)
                        continue;
                    if (seen.Add(property.Name))
                        yield return property;
                }
            }
        }
    }

    /// <summary>Computed members of model interfaces: a handler is called for a method, or for a property that
    /// has no stored value (a computed default).</summary>
    public static partial class ModelNodeBehaviors
    {
        private static readonly Dictionary<string, Func<ModelNode, object[], object>> Handlers =
            new Dictionary<string, Func<ModelNode, object[], object>>(StringComparer.Ordinal);

        static ModelNodeBehaviors()
        {
            RegisterDefaults();
        }

        public static void Register(Type nodeInterface, string memberName, Func<ModelNode, object[], object> handler)
        {
            if (nodeInterface == null || memberName == null)
                return;
            lock (Handlers)
                Handlers[Key(nodeInterface, memberName)] = handler;
        }

        public static Func<ModelNode, object[], object> Find(Type nodeInterface, string memberName)
        {
            if (nodeInterface == null || memberName == null)
                return null;
            var key = Key(nodeInterface.IsGenericType ? nodeInterface.GetGenericTypeDefinition() : nodeInterface, memberName);
            lock (Handlers)
                return Handlers.TryGetValue(key, out var handler) ? handler : null;
        }

        private static string Key(Type type, string memberName) => type.FullName + "::" + memberName;

        /// <summary>The nearest ancestor (or the node itself) implementing T.</summary>
        public static T FindAncestor<T>(ModelNode node) where T : class
        {
            for (var n = node; n != null; n = n.ParentNode)
            {
                if (n is T found)
                    return found;
            }
            return null;
        }

        private static void RegisterDefaults()
        {
            // Classes and members.
            Register(typeof(IModelBOModel), nameof(IModelBOModel.GetClass), (node, args) => FindClass(node, args[0] as Type));
            Register(typeof(IModelClass), nameof(IModelClass.Name), (node, args) => ((IModelClass)node).TypeInfo?.FullName ?? node.Id);
            Register(typeof(IModelClass), nameof(IModelClass.ShortName), (node, args) => ((IModelClass)node).TypeInfo?.Name ?? node.Id);
            // The class caption here is the short type name as it stands, whereas XAF by default
            // splits a compound class name into words (OrderItem gives "Order Item") when no
            // caption is set.
            Register(typeof(IModelClass), nameof(IModelClass.Caption), (node, args) => ((IModelClass)node).ShortName);
            Register(typeof(IModelClass), nameof(IModelClass.BaseClass), (node, args) =>
            {
                var baseType = ((IModelClass)node).TypeInfo?.Type?.BaseType;
                return baseType == null ? null : FindClass(node, baseType);
            });
            Register(typeof(IModelClass), nameof(IModelClass.AllMembers), (node, args) => new ModelNodeList<IModelMember>(AllMembers((IModelClass)node)));
            Register(typeof(IModelClass), nameof(IModelClass.FindMember), (node, args) =>
                AllMembers((IModelClass)node).FirstOrDefault(m => m.Name == args[0] as string));
            Register(typeof(IModelClass), nameof(IModelClass.DefaultListView), (node, args) =>
                FindView<IModelListView>(node, NodeGenerators.ModelNodeIdHelper.GetListViewId(((IModelClass)node).TypeInfo?.Type)));
            Register(typeof(IModelClass), nameof(IModelClass.DefaultDetailView), (node, args) =>
                FindView<IModelDetailView>(node, NodeGenerators.ModelNodeIdHelper.GetDetailViewId(((IModelClass)node).TypeInfo?.Type)));
            Register(typeof(IModelClass), nameof(IModelClass.DefaultLookupListView), (node, args) =>
                FindView<IModelListView>(node, NodeGenerators.ModelNodeIdHelper.GetLookupListViewId(((IModelClass)node).TypeInfo?.Type)));
            Register(typeof(IModelMember), nameof(IModelMember.Name), (node, args) => node.Id);
            Register(typeof(IModelMember), nameof(IModelMember.Type), (node, args) => ((IModelMember)node).MemberInfo?.MemberType);
            Register(typeof(IModelMember), nameof(IModelMember.Caption), (node, args) => ((IModelMember)node).MemberInfo?.DisplayName ?? node.Id);
            Register(typeof(IModelMember), nameof(IModelMember.AllowEdit), (node, args) => !(((IModelMember)node).MemberInfo?.IsReadOnly ?? false));
            Register(typeof(IModelMember), nameof(IModelMember.ModelClass), (node, args) => FindAncestor<IModelClass>(node.ParentNode));
            Register(typeof(IModelMember), nameof(IModelMember.IsCalculated), (node, args) => !string.IsNullOrEmpty(((IModelMember)node).Expression));

            // Views.
            Register(typeof(IModelListView), nameof(IModelListView.DetailView), (node, args) => ((IModelListView)node).ModelClass?.DefaultDetailView);
            Register(typeof(IModelView), nameof(IModelView.Caption), (node, args) => (node as IModelObjectView)?.ModelClass?.Caption ?? node.Id);
            Register(typeof(IModelView), nameof(IModelView.AllowEdit), (node, args) => true);
            Register(typeof(IModelObjectView), nameof(IModelObjectView.AllowNew), (node, args) => true);
            Register(typeof(IModelObjectView), nameof(IModelObjectView.AllowDelete), (node, args) => true);
            Register(typeof(IModelListView), nameof(IModelListView.FilterEnabled), (node, args) => true);
            Register(typeof(IModelMemberViewItem), nameof(IModelMemberViewItem.PropertyName), (node, args) => node.Id);
            Register(typeof(IModelMemberViewItem), nameof(IModelMemberViewItem.ModelMember), (node, args) =>
            {
                var propertyName = ((IModelMemberViewItem)node).PropertyName;
                return FindAncestor<IModelObjectView>(node.ParentNode)?.ModelClass?.FindMember(propertyName);
            });
            Register(typeof(IModelMemberViewItem), nameof(IModelMemberViewItem.Caption), (node, args) => MemberValue(node, nameof(IModelMember.Caption)) ?? node.Id);
            Register(typeof(IModelViewItem), nameof(IModelViewItem.Caption), (node, args) => MemberValue(node, nameof(IModelMember.Caption)) ?? node.Id);
            Register(typeof(IModelCommonMemberViewItem), nameof(IModelCommonMemberViewItem.Caption), (node, args) => MemberValue(node, nameof(IModelMember.Caption)) ?? node.Id);
            Register(typeof(IModelCommonMemberViewItem), nameof(IModelCommonMemberViewItem.AllowEdit), (node, args) => MemberValue(node, nameof(IModelMember.AllowEdit)) ?? true);
            Register(typeof(IModelCommonMemberViewItem), nameof(IModelCommonMemberViewItem.PropertyEditorType), (node, args) => MemberValue(node, nameof(IModelMember.PropertyEditorType)));
            Register(typeof(IModelSortProperty), nameof(IModelSortProperty.PropertyName), (node, args) => node.Id);
            Register(typeof(IModelLayoutGroup), nameof(IModelLayoutGroup.ShowCaption), (node, args) => true);

            // Navigation, localization.
            Register(typeof(IModelRootNavigationItems), nameof(IModelRootNavigationItems.AllItems), (node, args) =>
                AllNavigationItems(((IModelRootNavigationItems)node).Items).ToList());
            Register(typeof(IModelNavigationItem), nameof(IModelNavigationItem.Caption), (node, args) => ((IModelNavigationItem)node).View?.Caption ?? node.Id);
            Register(typeof(IModelNavigationItem), nameof(IModelNavigationItem.ImageName), (node, args) => ((IModelNavigationItem)node).View?.ImageName);
            Register(typeof(IModelNavigationItem), nameof(IModelNavigationItem.Visible), (node, args) => true);
            Register(typeof(IModelLocalizationItemBase), nameof(IModelLocalizationItemBase.Name), (node, args) => node.Id);
            // An action's caption here is its id as it stands, whereas XAF by default splits a
            // compound action id into words when no caption is set.
            Register(typeof(IModelAction), nameof(IModelAction.Caption), (node, args) => node.Id);
        }

        /// <summary>The value the member node of a column or property editor has for the given property.</summary>
        private static object MemberValue(ModelNode node, string propertyName)
        {
            if (!(node is IModelMemberViewItem item) || !(item.ModelMember is ModelNode member))
                return null;
            var property = typeof(IModelMember).GetProperty(propertyName);
            if (property != null)
                return property.GetValue(member, null);
            return member.TryGetRawValue(propertyName, out var value) ? value : null;
        }

        private static IModelClass FindClass(ModelNode node, Type type)
        {
            if (type == null)
                return null;
            var boModel = node as IModelBOModel ?? node.Application?.BOModel;
            if (boModel == null)
                return null;
            return boModel.FirstOrDefault(c => c.TypeInfo?.Type == type) ?? boModel[type.FullName];
        }

        private static T FindView<T>(ModelNode node, string id) where T : class, IModelView
        {
            if (id == null)
                return null;
            return node.Application?.Views?[id] as T;
        }

        private static List<IModelMember> AllMembers(IModelClass modelClass)
        {
            var result = new List<IModelMember>();
            var names = new HashSet<string>();
            var visited = new HashSet<IModelClass>();
            for (var c = modelClass; c != null && visited.Add(c); c = c.BaseClass)
            {
                foreach (var member in c.OwnMembers)
                {
                    if (names.Add(member.Name))
                        result.Add(member);
                }
            }
            return result;
        }

        private static IEnumerable<IModelNavigationItem> AllNavigationItems(IEnumerable<IModelNavigationItem> items)
        {
            if (items == null)
                yield break;
            foreach (var item in items)
            {
                yield return item;
                foreach (var child in AllNavigationItems(item.Items))
                    yield return child;
            }
        }
    }

    /// <summary>A computed model node list (not a node itself), e.g. IModelClass.AllMembers.</summary>
    public partial class ModelNodeList<T> : List<T>, IModelList<T> where T : IModelNode
    {
        public ModelNodeList()
        {
        }

        public ModelNodeList(IEnumerable<T> items) : base(items)
        {
        }

        public T this[string id] => this.FirstOrDefault(n => n != null && n.Id == id);
    }

    /// <summary>Implements the model interface members of a node: values from the bag, child nodes, lists of
    /// child nodes, computed members (ModelNodeBehaviors) and defaults.</summary>
    internal static class ModelNodeBehavior
    {
        [ThreadStatic]
        private static HashSet<KeyValuePair<ModelNode, string>> resolving;

        internal static object Invoke(ModelNode node, MethodInfo method, object[] args)
        {
            var declaringType = method.DeclaringType;
            if (IsCollectionInterface(declaringType))
                return InvokeListMember(node, method, args);

            var property = FindProperty(method);
            if (property == null)
            {
                var handler = ModelNodeBehaviors.Find(declaringType, method.Name);
                if (handler != null)
                    return handler(node, args);
                var own = FindModelNodeMethod(method);
                if (own != null)
                    return own.Invoke(node, args);
                return DefaultOf(method.ReturnType);
            }

            var isGetter = method.ReturnType != typeof(void);
            if (property.GetIndexParameters().Length > 0)
                return isGetter ? GetIndexed(node, property, args) : null;
            if (property.Name == nameof(ModelNode.Id))
            {
                if (isGetter)
                    return node.Id;
                node.Id = args[0] as string;
                return null;
            }
            if (!isGetter)
            {
                node.SetValue<object>(property.Name, args[0]);
                return null;
            }
            return GetPropertyValue(node, property);
        }

        private static object GetPropertyValue(ModelNode node, PropertyInfo property)
        {
            var name = property.Name;
            var type = property.PropertyType;
            if (node.TryGetRawValue(name, out var raw))
            {
                if (raw is string reference && ModelNodeProxyFactory.IsNodeInterface(type))
                    return ResolveReference(node, reference, type);
                return ConvertValue(raw, type);
            }

            var key = new KeyValuePair<ModelNode, string>(node, name);
            if (resolving == null)
                resolving = new HashSet<KeyValuePair<ModelNode, string>>();
            if (!resolving.Add(key))
                return DefaultOf(type);
            try
            {
                if (TryInheritedValue(node, name, out var inherited))
                    return ConvertValue(inherited, type);
                var handler = ModelNodeBehaviors.Find(property.DeclaringType, name);
                if (handler != null)
                    return ConvertValue(handler(node, null), type);
                if (!property.CanWrite && ModelNodeProxyFactory.IsNodeInterface(type))
                    return GetOrCreateChild(node, name, type);
                var defaultValue = property.GetCustomAttributes(typeof(DefaultValueAttribute), true).OfType<DefaultValueAttribute>().FirstOrDefault();
                if (defaultValue != null)
                    return ConvertValue(defaultValue.Value, type);
                return DefaultOf(type);
            }
            finally
            {
                resolving.Remove(key);
            }
        }

        /// <summary>Columns and property editors take the values their member node has (e.g. set by [ModelDefault]
        /// on the business class member); object views take the values of their class node.</summary>
        private static bool TryInheritedValue(ModelNode node, string name, out object value)
        {
            value = null;
            if (name == nameof(IModelMemberViewItem.PropertyName) || name == nameof(IModelMemberViewItem.ModelMember)
                || name == nameof(IModelMemberViewItem.View) || name == nameof(IModelObjectView.ModelClass) || name == nameof(IModelNode.Index))
                return false;
            if (node is IModelMemberViewItem item)
                return item.ModelMember is ModelNode member && member.TryGetRawValue(name, out value);
            if (node is IModelObjectView view)
                return view.ModelClass is ModelNode modelClass && modelClass.TryGetRawValue(name, out value);
            return false;
        }

        /// <summary>The node a reference read from XML names by id (a view, a class, or any node of the type).</summary>
        private static object ResolveReference(ModelNode node, string id, Type type)
        {
            if (string.IsNullOrEmpty(id))
                return null;
            var root = node.Root;
            if (root is IModelApplication application)
            {
                if (typeof(IModelView).IsAssignableFrom(type) && type.IsInstanceOfType(application.Views?[id]))
                    return application.Views[id];
                if (typeof(IModelClass).IsAssignableFrom(type) && type.IsInstanceOfType(application.BOModel?[id]))
                    return application.BOModel[id];
            }
            // The nearest match: the node's own subtree first, then its parent's, up to the root.
            for (var scope = node; scope != null; scope = scope.ParentNode)
            {
                var pending = new Stack<ModelNode>();
                pending.Push(scope);
                while (pending.Count > 0)
                {
                    var current = pending.Pop();
                    if (current.Id == id && type.IsInstanceOfType(current))
                        return current;
                    for (var i = current.Nodes.Count - 1; i >= 0; i--)
                        pending.Push(current.Nodes[i]);
                }
            }
            return null;
        }

        internal static object GetOrCreateChild(ModelNode node, string id, Type nodeInterface)
        {
            var existing = node.Nodes.FirstOrDefault(n => n.Id == id);
            if (existing != null && nodeInterface.IsInstanceOfType(existing))
                return existing;
            existing?.Remove();
            return node.AddNode(nodeInterface, id);
        }

        private static object GetIndexed(ModelNode node, PropertyInfo property, object[] args)
        {
            var elementType = property.PropertyType;
            var items = Elements(node, elementType);
            if (args.Length == 1 && args[0] is string id)
                return items.FirstOrDefault(n => n.Id == id);
            if (args.Length == 1 && args[0] is int index)
                return index >= 0 && index < items.Count ? items[index] : DefaultOf(elementType);
            return DefaultOf(elementType);
        }

        // ------------------------------------------------------------------ lists of child nodes

        private static bool IsCollectionInterface(Type type)
        {
            if (type == typeof(IEnumerable))
                return true;
            if (!type.IsGenericType)
                return false;
            var definition = type.GetGenericTypeDefinition();
            return definition == typeof(IList<>) || definition == typeof(ICollection<>) || definition == typeof(IEnumerable<>)
                || definition == typeof(IReadOnlyList<>) || definition == typeof(IReadOnlyCollection<>);
        }

        private static Type ElementType(ModelNode node, Type declaringType)
        {
            if (declaringType.IsGenericType)
                return declaringType.GetGenericArguments()[0];
            var list = node.GetType().GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IList<>));
            return list?.GetGenericArguments()[0] ?? typeof(IModelNode);
        }

        private static List<ModelNode> Elements(ModelNode node, Type elementType) =>
            node.Nodes.Where(elementType.IsInstanceOfType).ToList();

        private static object InvokeListMember(ModelNode node, MethodInfo method, object[] args)
        {
            var elementType = ElementType(node, method.DeclaringType);
            var items = Elements(node, elementType);
            switch (method.Name)
            {
                case "GetEnumerator":
                    return TypedList(elementType, items).GetEnumerator();
                case "get_Count":
                    return items.Count;
                case "get_IsReadOnly":
                    return false;
                case "get_Item":
                    return args[0] is int i && i >= 0 && i < items.Count ? items[i] : DefaultOf(elementType);
                case "set_Item":
                    if (args[0] is int at && at >= 0 && at < items.Count && args[1] is ModelNode replacement)
                    {
                        var position = node.Nodes.IndexOf(items[at]);
                        items[at].Remove();
                        node.InsertChild(position, replacement);
                    }
                    return null;
                case "Add":
                    if (args[0] is ModelNode added)
                    {
                        if (added.Id == null)
                            added.Id = added.NodeType?.Name + node.NodeCount.ToString(CultureInfo.InvariantCulture);
                        node.AddChild(added);
                    }
                    return null;
                case "Insert":
                    if (args[1] is ModelNode inserted)
                    {
                        var index = (int)args[0];
                        var position = index < items.Count ? node.Nodes.IndexOf(items[index]) : node.Nodes.Count;
                        node.InsertChild(position, inserted);
                    }
                    return null;
                case "Remove":
                    if (args[0] is ModelNode removed && removed.ParentNode == node)
                    {
                        removed.Remove();
                        return true;
                    }
                    return false;
                case "RemoveAt":
                    if (args[0] is int removeAt && removeAt >= 0 && removeAt < items.Count)
                        items[removeAt].Remove();
                    return null;
                case "Clear":
                    foreach (var item in items)
                        item.Remove();
                    return null;
                case "Contains":
                    return args[0] is ModelNode contained && items.Contains(contained);
                case "IndexOf":
                    return args[0] is ModelNode sought ? items.IndexOf(sought) : -1;
                case "CopyTo":
                    if (args[0] is Array array)
                    {
                        var offset = (int)args[1];
                        for (var k = 0; k < items.Count; k++)
                            array.SetValue(items[k], offset + k);
                    }
                    return null;
                default:
                    return DefaultOf(method.ReturnType);
            }
        }

        private static IList TypedList(Type elementType, IEnumerable<ModelNode> items)
        {
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType));
            foreach (var item in items)
                list.Add(item);
            return list;
        }

        // ------------------------------------------------------------------ helpers

        private static readonly System.Collections.Concurrent.ConcurrentDictionary<MethodInfo, PropertyInfo[]> PropertyCache =
            new System.Collections.Concurrent.ConcurrentDictionary<MethodInfo, PropertyInfo[]>();

        /// <summary>The interface property a getter or setter belongs to (null for a method); cached.</summary>
        private static PropertyInfo FindProperty(MethodInfo method) =>
            PropertyCache.GetOrAdd(method, m => new[] { FindPropertyUncached(m) })[0];

        private static PropertyInfo FindPropertyUncached(MethodInfo method)
        {
            if (!method.IsSpecialName || !(method.Name.StartsWith("get_", StringComparison.Ordinal) || method.Name.StartsWith("set_", StringComparison.Ordinal)))
                return null;
            var name = method.Name.Substring(4);
            foreach (var property in method.DeclaringType.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (property.Name == name && (property.GetGetMethod() == method || property.GetSetMethod() == method))
                    return property;
            }
            return null;
        }

        /// <summary>A public ModelNode method with the same name and parameters (e.g. a redeclared GetNode).</summary>
        private static MethodInfo FindModelNodeMethod(MethodInfo method)
        {
            if (method.IsGenericMethod)
                return null;
            var parameters = method.GetParameters().Select(p => p.ParameterType).ToArray();
            var own = typeof(ModelNode).GetMethod(method.Name, BindingFlags.Public | BindingFlags.Instance, null, parameters, null);
            return own != null && method.ReturnType.IsAssignableFrom(own.ReturnType) ? own : null;
        }

        internal static object DefaultOf(Type type) =>
            type == null || type == typeof(void) || !type.IsValueType ? null : Activator.CreateInstance(type);

        /// <summary>Converts a stored value (possibly text, as [ModelDefault] gives it) to the property type.</summary>
        internal static object ConvertValue(object value, Type type)
        {
            if (type == typeof(void))
                return null;
            if (value == null)
                return DefaultOf(type);
            if (type.IsInstanceOfType(value))
                return value;
            var target = Nullable.GetUnderlyingType(type) ?? type;
            try
            {
                if (value is string text)
                {
                    if (target == typeof(Type))
                        return FindType(text);
                    if (target.IsEnum)
                        return Enum.Parse(target, text, true);
                    if (target == typeof(bool))
                        return bool.Parse(text.Trim());
                    if (string.IsNullOrEmpty(text) && target != typeof(string))
                        return DefaultOf(type);
                }
                if (target.IsEnum && value is Enum)
                    return Enum.Parse(target, value.ToString(), true);
                if (target.IsEnum)
                    return Enum.ToObject(target, value);
                if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
                    return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
                if (target == typeof(string))
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                // A value that does not fit the property type reads as the default.
            }
            return DefaultOf(type);
        }

        private static Type FindType(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName))
                return null;
            var type = Type.GetType(typeName, false);
            if (type != null)
                return type;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = assembly.GetType(typeName, false);
                if (type != null)
                    return type;
            }
            return null;
        }
    }

    /// <summary>Routes the calls of model interface members to ModelNodeBehavior; ModelNode's own members run as they are.</summary>
    internal sealed class ModelNodeInterceptor : IInterceptor
    {
        public void Intercept(IInvocation invocation)
        {
            var method = invocation.Method;
            var target = invocation.MethodInvocationTarget;
            if (!method.DeclaringType.IsInterface || (target != null && !target.IsAbstract && !target.DeclaringType.IsInterface))
            {
                invocation.Proceed();
                return;
            }
            invocation.ReturnValue = ModelNodeBehavior.Invoke((ModelNode)invocation.Proxy, method, invocation.Arguments);
        }
    }
}
