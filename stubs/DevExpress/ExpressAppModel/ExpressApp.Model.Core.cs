// Stand-in for the XAF model node engine (DevExpress.ExpressApp.Model.Core): a property-bag model node;
// only the members Elledex calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DevExpress.ExpressApp.Model;

namespace DevExpress.ExpressApp.Model.Core
{
    /// <summary>A node of the application model: an id, a bag of property values and child nodes.
    /// The IModel* interfaces are put on top of it by a proxy (see ExpressApp.Model.cs).</summary>
    public partial class ModelNode : IModelNode
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.Ordinal);
        private readonly List<ModelNode> nodes = new List<ModelNode>();

        /// <summary>Creates the node object for a node of the given model interface; by default the
        /// Castle.Core proxy factory that implements the IModel* interfaces over the value bag.</summary>
        public static Func<Type, ModelNode> NodeFactory { get; set; } = ModelNodeProxyFactory.CreateNode;

        public ModelNode()
        {
        }

        public ModelNode(string id)
        {
            Id = id;
        }

        public string Id { get; set; }

        /// <summary>The model interface this node was created for (null for a plain node).</summary>
        public Type NodeType { get; set; }

        public ModelNode ParentNode { get; private set; }

        public IModelNode Parent => ParentNode;

        public ModelNode Root
        {
            get
            {
                var n = this;
                while (n.ParentNode != null)
                    n = n.ParentNode;
                return n;
            }
        }

        public IModelApplication Application => Root as IModelApplication;

        /// <summary>The ids from the root down to this node, joined by '/' (e.g. "Application/NavigationItems/Items/Default"),
        /// as navigation permissions name model nodes.</summary>
        public string Path => ParentNode == null ? Id : ParentNode.Path + "/" + Id;

        public int? Index
        {
            get => GetValue<int?>(nameof(Index));
            set => SetValue(nameof(Index), value);
        }

        /// <summary>The child nodes, in order.</summary>
        public IList<ModelNode> Nodes => nodes;

        public int NodeCount => nodes.Count;

        public IModelNode GetNode(int index) => index >= 0 && index < nodes.Count ? nodes[index] : null;

        public IModelNode GetNode(string id) => nodes.FirstOrDefault(n => n.Id == id);

        public T GetNode<T>(string id) where T : IModelNode => GetNode(id) is T t ? t : default(T);

        public T AddNode<T>() where T : IModelNode => AddNode<T>(null);

        public T AddNode<T>(string id) where T : IModelNode
        {
            var node = CreateNode(typeof(T));
            node.Id = id ?? typeof(T).Name + nodes.Count.ToString(CultureInfo.InvariantCulture);
            AddChild(node);
            return (T)(object)node;
        }

        /// <summary>Adds an existing node as the last child.</summary>
        public void AddChild(ModelNode node)
        {
            if (node == null)
                return;
            node.ParentNode?.nodes.Remove(node);
            node.ParentNode = this;
            nodes.Add(node);
        }

        /// <summary>Inserts an existing node as a child at the given position.</summary>
        public void InsertChild(int index, ModelNode node)
        {
            if (node == null)
                return;
            node.ParentNode?.nodes.Remove(node);
            node.ParentNode = this;
            nodes.Insert(Math.Max(0, Math.Min(index, nodes.Count)), node);
        }

        /// <summary>Creates a node of the given model interface (through NodeFactory) and adds it as a child.</summary>
        public ModelNode AddNode(Type nodeInterface, string id)
        {
            var node = CreateNode(nodeInterface);
            node.Id = id ?? nodeInterface.Name + nodes.Count.ToString(CultureInfo.InvariantCulture);
            AddChild(node);
            return node;
        }

        /// <summary>Creates a node of the given model interface that has no parent yet.</summary>
        public static ModelNode CreateDetachedNode(Type nodeInterface, string id)
        {
            var node = CreateNode(nodeInterface);
            node.Id = id;
            return node;
        }

        /// <summary>Removes this node from its parent.</summary>
        public void Remove()
        {
            ParentNode?.nodes.Remove(this);
            ParentNode = null;
        }

        /// <summary>Copies this node (values and children) under a new id and adds the copy to the same parent.</summary>
        public ModelNode Clone(string id)
        {
            var copy = CopyTree();
            copy.Id = id;
            ParentNode?.AddChild(copy);
            return copy;
        }

        public T GetValue<T>(string name)
        {
            if (name != null && values.TryGetValue(name, out var value))
            {
                if (value is T typed)
                    return typed;
                if (value == null)
                    return default(T);
                var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                try
                {
                    if (target.IsEnum && value is string s)
                        return (T)Enum.Parse(target, s, true);
                    if (value is IConvertible)
                        return (T)Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    return default(T);
                }
            }
            return default(T);
        }

        public void SetValue<T>(string name, T value)
        {
            if (name != null)
                values[name] = value;
        }

        /// <summary>Sets a value given as text (as the model's XML and ModelDefault attributes give it).</summary>
        public void SetSerializedValue(string name, string value)
        {
            if (name != null)
                values[name] = value;
        }

        public bool HasValue(string name) => name != null && values.ContainsKey(name);

        /// <summary>The stored value as it was set (not converted).</summary>
        public bool TryGetRawValue(string name, out object value)
        {
            value = null;
            return name != null && values.TryGetValue(name, out value);
        }

        public void ClearValue(string name)
        {
            if (name != null)
                values.Remove(name);
        }

        /// <summary>The names of the properties that have a value.</summary>
        public IEnumerable<string> ValueNames => values.Keys.ToList();

        public override string ToString() => Id ?? base.ToString();

        private ModelNode CopyTree()
        {
            var copy = NodeType != null ? CreateNode(NodeType) : CreateSameKind();
            copy.Id = Id;
            copy.NodeType = NodeType;
            foreach (var pair in values)
                copy.values[pair.Key] = pair.Value;
            foreach (var child in nodes)
            {
                var childCopy = child.CopyTree();
                copy.nodes.FirstOrDefault(n => n.Id != null && n.Id == childCopy.Id)?.Remove();
                copy.AddChild(childCopy);
            }
            return copy;
        }

        private ModelNode CreateSameKind()
        {
            var type = GetType();
            return type == typeof(ModelNode) ? new ModelNode() : (ModelNode)Activator.CreateInstance(type);
        }

        private static ModelNode CreateNode(Type nodeInterface)
        {
            ModelNode node = null;
            if (nodeInterface.IsClass && typeof(ModelNode).IsAssignableFrom(nodeInterface))
                node = (ModelNode)Activator.CreateInstance(nodeInterface);
            else if (NodeFactory != null)
                node = NodeFactory(nodeInterface);
            if (node == null || !nodeInterface.IsInstanceOfType(node))
                throw new InvalidOperationException("No model node implementation for " + nodeInterface.FullName + " (the model proxy factory is not set up).");
            node.NodeType = nodeInterface;
            return node;
        }
    }

    /// <summary>The root node class of the application model (the IModelApplication proxy derives from it).</summary>
    public partial class ModelApplicationBase : ModelNode
    {
        public ModelApplicationBase()
        {
        }
    }

    /// <summary>Updaters that modules add to change the generated model nodes.</summary>
    public partial class ModelNodesGeneratorUpdaters
    {
        private readonly List<object> updaters = new List<object>();

        public void Add(object updater)
        {
            if (updater != null)
                updaters.Add(updater);
        }

        public IEnumerable<object> Items => updaters;
    }
}
