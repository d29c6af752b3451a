/*
 * Decides whether a property is shown on an enum value's localization node in the application
 * model. A node qualifies only if its grandparent is the "Enums" localization group. It is then
 * visible unless the enum field it names carries exactly one ImageNameAttribute. The enum type is
 * looked up by name through XAF's type lookup, with a scan of the loaded assemblies as fallback.
 */
using DevExpress.ExpressApp.Model;
using DevExpress.Persistent.Base;
using System;
using System.Linq;
using System.Reflection;

namespace Elledex.Module.Model
{
    public sealed class EnumValueNodeVisibilityCalculator : IModelIsVisible
    {
        public bool IsVisible(IModelNode node, string propertyName)
        {
            if (node is not IModelLocalizationItem valueNode ||
                node.Parent is not IModelLocalizationItemBase enumTypeNode ||
                node.Parent.Parent is not IModelLocalizationItemBase localization ||
                localization.Name != "Enums")
                return false;
            return !HasImageNameAttribute(enumTypeNode.Name, valueNode.Name);
        }
        private static bool HasImageNameAttribute(string enumTypeName, string valueName)
        {
            var type = ResolveEnumType(enumTypeName);
            // If the type is unresolved or the value name is unknown, this counts as no attribute,
            // so the node stays visible.
            var field = type?.IsEnum == true ? type.GetField(valueName) : null;
            return field != null && field.GetCustomAttributes(typeof(ImageNameAttribute), inherit: false).Length == 1;
        }
        private static Type ResolveEnumType(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
                return null;
            return ReflectionHelper.FindType(typeName)
                ?? AppDomain.CurrentDomain.GetAssemblies()
                    .Select(assembly => assembly.GetType(typeName, throwOnError: false))
                    .FirstOrDefault(type => type != null);
        }
    }
}
