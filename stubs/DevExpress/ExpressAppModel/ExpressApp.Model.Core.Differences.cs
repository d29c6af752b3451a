// Stand-in for the XAF model differences (DevExpress.ExpressApp.Model.Core): the changes made to the model after it
// was built, written to and read from XML shaped like the model tree (<Application><Views><ListView Id="..." .../>).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace DevExpress.ExpressApp.Model.Core
{
    public partial class ModelNode
    {
        private Dictionary<string, object> baseline;

        /// <summary>True when this node existed when the baseline was taken (not added later).</summary>
        public bool IsInBaseline => baseline != null;

        /// <summary>Takes the current values of this node and its descendants as the baseline: later changes are
        /// the model differences.</summary>
        public void MarkBaseline()
        {
            baseline = new Dictionary<string, object>(values, StringComparer.Ordinal);
            foreach (var child in nodes)
                child.MarkBaseline();
        }

        /// <summary>The names of the values that were set or changed since the baseline (all values of a new node).</summary>
        public IEnumerable<string> ChangedValueNames =>
            values.Where(pair => baseline == null || !baseline.TryGetValue(pair.Key, out var old) || !Equals(old, pair.Value))
                .Where(pair => pair.Value != null || (baseline != null && baseline.ContainsKey(pair.Key)))
                .Select(pair => pair.Key)
                .ToList();
    }

    /// <summary>Writes and applies model differences as XML.</summary>
    public static partial class ModelDifferences
    {
        /// <summary>The XML of the changes since the baseline (an empty root element when nothing changed).</summary>
        public static string Write(ModelNode root)
        {
            if (root == null)
                return null;
            var element = WriteNode(root, ElementName(root), true) ?? new XElement(ElementName(root));
            return new XDocument(element).ToString();
        }

        /// <summary>Applies differences XML to the model: existing nodes are found by element name or Id, missing
        /// nodes are created, attributes become values.</summary>
        public static void Apply(ModelNode root, string xml)
        {
            if (root == null || string.IsNullOrWhiteSpace(xml))
                return;
            var document = XDocument.Parse(xml);
            if (document.Root != null)
                ApplyElement(root, document.Root);
        }

        // ------------------------------------------------------------------ write

        private static XElement WriteNode(ModelNode node, string elementName, bool isRoot)
        {
            var element = new XElement(elementName);
            var changed = false;
            if (!isRoot && !IsPropertyChild(node))
                element.SetAttributeValue("Id", node.Id);
            foreach (var name in node.ChangedValueNames)
            {
                node.TryGetRawValue(name, out var value);
                var text = Serialize(value, out var serializable);
                if (!serializable)
                    continue;
                element.SetAttributeValue(name, text);
                changed = true;
            }
            foreach (var child in node.Nodes)
            {
                var childElement = WriteNode(child, ElementName(child), false);
                if (childElement != null)
                {
                    element.Add(childElement);
                    changed = true;
                }
            }
            return changed || !node.IsInBaseline ? element : null;
        }

        private static string Serialize(object value, out bool serializable)
        {
            serializable = true;
            switch (value)
            {
                case null:
                    return string.Empty;
                case string text:
                    return text;
                case Type type:
                    return type.FullName;
                case ModelNode reference:
                    return reference.Id;
                case Enum enumValue:
                    return enumValue.ToString();
                case IConvertible convertible:
                    return convertible.ToString(CultureInfo.InvariantCulture);
                default:
                    serializable = false;
                    return null;
            }
        }

        /// <summary>The element name of a node: the property name for a child-node property (Views, Columns, ...),
        /// else the interface name without "IModel" (ListView, DetailView, Column, Class, ...).</summary>
        private static string ElementName(ModelNode node)
        {
            if (node.ParentNode == null)
                return "Application";
            if (IsPropertyChild(node))
                return node.Id;
            var type = node.NodeType;
            if (type == null)
                return "Node";
            var name = type.IsGenericType ? type.Name.Substring(0, type.Name.IndexOf('`')) : type.Name;
            return name.StartsWith("IModel", StringComparison.Ordinal) && name.Length > 6 ? name.Substring(6) : name;
        }

        private static bool IsPropertyChild(ModelNode node) =>
            node.ParentNode != null && ModelNodeProxyFactory.GetChildNodeProperties(node.ParentNode).Any(p => p.Name == node.Id);

        // ------------------------------------------------------------------ apply

        private static void ApplyElement(ModelNode node, XElement element)
        {
            foreach (var attribute in element.Attributes())
            {
                if (attribute.Name.LocalName == "Id")
                    continue;
                node.SetSerializedValue(attribute.Name.LocalName, attribute.Value);
            }
            foreach (var childElement in element.Elements())
            {
                var child = FindOrCreateChild(node, childElement);
                if (child != null)
                    ApplyElement(child, childElement);
            }
        }

        private static ModelNode FindOrCreateChild(ModelNode node, XElement element)
        {
            var name = element.Name.LocalName;
            var id = (string)element.Attribute("Id");
            if (id == null)
            {
                var property = ModelNodeProxyFactory.GetChildNodeProperties(node).FirstOrDefault(p => p.Name == name);
                return property == null ? null : (ModelNode)ModelNodeBehavior.GetOrCreateChild(node, name, property.PropertyType);
            }
            var existing = node.Nodes.FirstOrDefault(n => n.Id == id);
            if (existing != null)
                return existing;
            var nodeInterface = FindNodeInterface(name);
            return nodeInterface == null ? null : node.AddNode(nodeInterface, id);
        }

        private static readonly Dictionary<string, Type> InterfacesByElementName = new Dictionary<string, Type>(StringComparer.Ordinal);

        /// <summary>The model interface named "IModel" + element name in the loaded assemblies.</summary>
        private static Type FindNodeInterface(string elementName)
        {
            lock (InterfacesByElementName)
            {
                if (InterfacesByElementName.TryGetValue(elementName, out var known))
                    return known;
                Type found = null;
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (assembly.IsDynamic)
                        continue;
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
                        continue;
                    }
                    found = types.FirstOrDefault(t => t.IsInterface && t.Name == "IModel" + elementName && typeof(IModelNode).IsAssignableFrom(t));
                    if (found != null)
                        break;
                }
                InterfacesByElementName[elementName] = found;
                return found;
            }
        }
    }
}
