// Stand-in for DevExpress XAF additions (DevExpress.ExpressApp.DC.ManyToManyAliasAttribute, IMemberInfo.Expression, DevExpress.ExpressApp.Editors.EditorAliases, DevExpress.ExpressApp.Utils.UserDifferencesHelper, SystemModule.CustomizeContainerActionsEventArgs, Model.ModelBrowsableAttribute): only the members Elledex calls.
using System;
using System.Collections.Generic;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Model.Core;

namespace DevExpress.ExpressApp.DC
{
    public partial interface IMemberInfo
    {
        /// <summary>The alias expression of a calculated member; null for plain members.</summary>
        string Expression { get; }
    }

    /// <summary>
    /// Declares a many-to-many collection that is served through an intermediate link collection:
    /// the link collection's name and the member of the link class that points to the other end.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public partial class ManyToManyAliasAttribute : Attribute
    {
        public ManyToManyAliasAttribute(string oneToManyCollectionName, string referenceInTheIntermediateTableName)
        {
            OneToManyCollectionName = oneToManyCollectionName;
            ReferenceInTheIntermediateTableName = referenceInTheIntermediateTableName;
        }
        public string OneToManyCollectionName { get; }
        public string ReferenceInTheIntermediateTableName { get; }
    }
}

namespace DevExpress.ExpressApp.Editors
{
    /// <summary>The built-in editor alias names used with EditorAliasAttribute.</summary>
    public static partial class EditorAliases
    {
        public const string GridListEditor = "GridListEditor";
        public const string RichTextPropertyEditor = "RichTextPropertyEditor";
    }
}

namespace DevExpress.ExpressApp.Utils
{
    /// <summary>Reads and applies the user's model differences of one model node, per aspect ("" is the default language).</summary>
    public static partial class UserDifferencesHelper
    {
        /// <summary>The node's differences as XML, keyed by aspect.</summary>
        public static Dictionary<string, string> GetUserDifferences(IModelNode node)
        {
            var result = new Dictionary<string, string>();
            result[""] = ModelDifferences.Write(node as ModelNode) ?? string.Empty;
            return result;
        }

        /// <summary>Applies differences XML (keyed by aspect) to the node.</summary>
        public static void SetUserDifferences(IModelNode node, Dictionary<string, string> differences)
        {
            if (!(node is ModelNode modelNode) || differences == null) return;
            // Aspects other than the default one are not kept apart.
            foreach (var xml in differences.Values)
                ModelDifferences.Apply(modelNode, xml);
        }
    }
}

namespace DevExpress.ExpressApp.SystemModule
{
    /// <summary>Data of the CustomizeContainerActions event (actions being placed into action containers).</summary>
    public partial class CustomizeContainerActionsEventArgs : EventArgs
    {
    }
}

namespace DevExpress.ExpressApp.Model
{
    /// <summary>
    /// Whether a model property is shown in the model editor: always, never, or as decided per
    /// node by an IModelIsVisible calculator.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Interface, Inherited = true)]
    public partial class ModelBrowsableAttribute : Attribute
    {
        public ModelBrowsableAttribute(bool browsable) { Browsable = browsable; }
        public ModelBrowsableAttribute(Type visibilityCalculatorType) { Browsable = true; VisibilityCalculatorType = visibilityCalculatorType; }
        public bool Browsable { get; }
        public Type VisibilityCalculatorType { get; }
    }
}
