// Stand-in for DevExpress.Persistent.Base / .BaseImpl additions (ObjectFormatter, IndexAttribute, ModelExportedValuesAttribute, ReflectionHelper, NonPersistentBaseObject,
// PermissionPolicyUser), XAF security (UserFriendlySecurityException, SecuredXPObjectSpace) and office (RichTextShowInDocumentControllerBase): only the members Elledex calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace DevExpress.Persistent.Base
{
    /// <summary>How ObjectFormatter treats placeholders whose value is empty.</summary>
    public enum EmptyEntriesMode
    {
        /// <summary>Every literal text between the placeholders is kept.</summary>
        Default,
        /// <summary>An empty entry drops the delimiter text that leads to it.</summary>
        RemoveDelimiterWhenEntryIsEmpty,
    }

    /// <summary>Fills "{Member.Path}" or "{Member.Path:format}" placeholders from an object's properties.</summary>
    public static partial class ObjectFormatter
    {
        public static string Format(string format, object obj) => Format(format, obj, EmptyEntriesMode.Default);

        public static string Format(string format, object obj, EmptyEntriesMode mode)
        {
            if (string.IsNullOrEmpty(format)) return format ?? string.Empty;
            // literals[i] precedes entries[i]; the last literal follows the last entry
            var literals = new List<string>();
            var entries = new List<string>();
            var literal = new StringBuilder();
            int pos = 0;
            while (pos < format.Length)
            {
                var open = format.IndexOf('{', pos);
                var close = open < 0 ? -1 : format.IndexOf('}', open + 1);
                if (open < 0 || close < 0)
                {
                    literal.Append(format, pos, format.Length - pos);
                    break;
                }
                literal.Append(format, pos, open - pos);
                literals.Add(literal.ToString());
                literal.Clear();
                entries.Add(FormatEntry(format.Substring(open + 1, close - open - 1), obj));
                pos = close + 1;
            }
            literals.Add(literal.ToString());

            var result = new StringBuilder(literals[0]);
            bool anyWritten = false;
            for (int i = 0; i < entries.Count; i++)
            {
                if (mode == EmptyEntriesMode.RemoveDelimiterWhenEntryIsEmpty)
                {
                    if (string.IsNullOrEmpty(entries[i])) continue;
                    if (anyWritten) result.Append(literals[i]);
                    result.Append(entries[i]);
                    anyWritten = true;
                }
                else
                {
                    if (i > 0) result.Append(literals[i]);
                    result.Append(entries[i]);
                }
            }
            if (mode != EmptyEntriesMode.RemoveDelimiterWhenEntryIsEmpty || anyWritten || entries.Count == 0)
                result.Append(literals[literals.Count - 1]);
            return result.ToString();
        }

        static string FormatEntry(string entry, object obj)
        {
            var colon = entry.IndexOf(':');
            var path = (colon < 0 ? entry : entry.Substring(0, colon)).Trim();
            var valueFormat = colon < 0 ? null : entry.Substring(colon + 1);
            object value = obj;
            foreach (var name in path.Split('.'))
            {
                if (value == null) break;
                var property = value.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
                value = property?.GetValue(value, null);
            }
            if (value == null) return string.Empty;
            if (valueFormat != null && value is IFormattable formattable) return formattable.ToString(valueFormat, CultureInfo.CurrentCulture);
            return Convert.ToString(value, CultureInfo.CurrentCulture);
        }
    }

    /// <summary>The position of a member in generated layouts and lists.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true)]
    public partial class IndexAttribute : Attribute
    {
        public IndexAttribute(int index) { Index = index; }
        public int Index { get; }
    }

    /// <summary>A member attribute that exports values into the member's application-model node.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Class, Inherited = true)]
    public abstract partial class ModelExportedValuesAttribute : Attribute
    {
        /// <summary>Adds the model property values (name to value) this attribute exports.</summary>
        public abstract void FillValues(Dictionary<string, object> values);
    }

    /// <summary>Type lookup by name over the loaded assemblies.</summary>
    public static partial class ReflectionHelper
    {
        /// <summary>The type with this full (or assembly-qualified) name, or the first loaded type with this short name; null if none.</summary>
        public static Type FindType(string typeName)
        {
            if (string.IsNullOrEmpty(typeName)) return null;
            var type = Type.GetType(typeName, false);
            if (type != null) return type;
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var assembly in assemblies)
            {
                type = assembly.GetType(typeName, false);
                if (type != null) return type;
            }
            foreach (var assembly in assemblies)
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
                type = types.FirstOrDefault(t => t.Name == typeName);
                if (type != null) return type;
            }
            return null;
        }
    }
}

namespace DevExpress.Persistent.BaseImpl
{
    /// <summary>Base of non-persistent business objects: a Guid key and change notification.</summary>
    public abstract partial class NonPersistentBaseObject : INotifyPropertyChanged
    {
        [Browsable(false)]
        [DevExpress.ExpressApp.Data.Key]
        public Guid Oid { get; set; } = Guid.NewGuid();

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>Stores the value and raises PropertyChanged when it differs; false when nothing changed.</summary>
        protected bool SetPropertyValue<T>(ref T propertyValue, T newValue, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(propertyValue, newValue)) return false;
            propertyValue = newValue;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}

namespace DevExpress.ExpressApp.Security
{
    /// <summary>Identifies the security rule a UserFriendlySecurityException reports.</summary>
    public enum SecurityExceptionId
    {
        AdminCannotChangePermissionItsLastAdminRoleItem,
    }

    /// <summary>A security violation shown to the user as a plain message.</summary>
    public partial class UserFriendlySecurityException : UserFriendlyException
    {
        public UserFriendlySecurityException(SecurityExceptionId exceptionId, params object[] args)
            : base(FormatMessage(exceptionId, args))
        {
            ExceptionId = exceptionId;
        }

        public SecurityExceptionId ExceptionId { get; }

        static string FormatMessage(SecurityExceptionId exceptionId, object[] args)
        {
            switch (exceptionId)
            {
                case SecurityExceptionId.AdminCannotChangePermissionItsLastAdminRoleItem:
                    return string.Format("The user '{0}' cannot remove the last administrative role: at least one other administrator must remain.", args != null && args.Length > 0 ? args[0] : "");
                default:
                    return exceptionId.ToString();
            }
        }
    }
}

namespace DevExpress.ExpressApp.Office
{
    public abstract partial class RichTextShowInDocumentControllerBase
    {
        /// <summary>The given (possibly view-record) objects as business objects of the given object space.</summary>
        protected System.Collections.IList GetRealObjects(System.Collections.IList objects, IObjectSpace objectSpace)
        {
            var result = new System.Collections.ArrayList();
            if (objects == null) return result;
            foreach (var obj in objects)
            {
                var real = obj == null ? null : objectSpace.GetObject(obj);
                if (real != null) result.Add(real);
            }
            return result;
        }
    }
}

namespace DevExpress.Persistent.BaseImpl.PermissionPolicy
{
    public partial class PermissionPolicyUser
    {
        /// <summary>True when one of the user's roles has this name.</summary>
        public bool IsUserInRole(string roleName) => Roles.Any(role => role.Name == roleName);
    }
}

namespace DevExpress.ExpressApp.Security
{
    /// <summary>
    /// The XPO object space of applications that use the security system (AddSecuredXpo).
    /// Left out by the stand-in: filter objects and members by the user's permissions; it behaves as XPObjectSpace.
    /// </summary>
    public partial class SecuredXPObjectSpace : DevExpress.ExpressApp.Xpo.XPObjectSpace
    {
        public SecuredXPObjectSpace(DevExpress.ExpressApp.DC.ITypesInfo typesInfo, Func<DevExpress.Xpo.UnitOfWork> createUnitOfWork)
            : base(typesInfo, createUnitOfWork) { }
    }
}
