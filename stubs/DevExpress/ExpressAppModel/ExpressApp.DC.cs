// Stand-in for DevExpress XAF types info (DevExpress.ExpressApp.DC, plus XafTypesInfo in DevExpress.ExpressApp):
// a plain reflection-backed types info; only the members Elledex calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace DevExpress.ExpressApp.DC
{
    /// <summary>Describes the business types known to the application.</summary>
    public partial interface ITypesInfo
    {
        ITypeInfo FindTypeInfo(Type type);
        ITypeInfo FindTypeInfo(string typeName);
        IEnumerable<ITypeInfo> PersistentTypes { get; }
        ITypeInfo RegisterEntity(Type type);
        void RefreshInfo(Type type);
        void RefreshInfo(ITypeInfo info);
    }

    /// <summary>Describes one business type.</summary>
    public partial interface ITypeInfo
    {
        Type Type { get; }
        string Name { get; }
        string FullName { get; }
        bool IsVisible { get; }
        bool IsPersistent { get; }
        bool IsAbstract { get; }
        bool IsInterface { get; }
        bool IsDomainComponent { get; }
        ITypeInfo Base { get; }
        IMemberInfo KeyMember { get; }
        IMemberInfo DefaultMember { get; }
        IEnumerable<IMemberInfo> Members { get; }
        IEnumerable<IMemberInfo> OwnMembers { get; }
        IEnumerable<ITypeInfo> Descendants { get; }
        IEnumerable<Attribute> Attributes { get; }
        IMemberInfo FindMember(string name);
        T FindAttribute<T>() where T : Attribute;
        T FindAttribute<T>(bool recursive) where T : Attribute;
        IEnumerable<T> FindAttributes<T>() where T : Attribute;
        IEnumerable<T> FindAttributes<T>(bool recursive) where T : Attribute;
        void AddAttribute(Attribute attribute);
        IMemberInfo CreateMember(string memberName, Type memberType);
        IMemberInfo CreateMember(string memberName, Type memberType, string expression);
        bool IsAssignableFrom(ITypeInfo typeInfo);
    }

    /// <summary>Describes one member (property) of a business type.</summary>
    public partial interface IMemberInfo
    {
        string Name { get; }
        string DisplayName { get; }
        string BindingName { get; }
        Type MemberType { get; }
        ITypeInfo MemberTypeInfo { get; }
        ITypeInfo Owner { get; }
        bool IsPersistent { get; }
        bool IsVisible { get; }
        bool IsPublic { get; }
        bool IsReadOnly { get; }
        bool IsKey { get; }
        bool IsList { get; }
        bool IsAssociation { get; }
        bool IsAggregated { get; }
        Type ListElementType { get; }
        ITypeInfo ListElementTypeInfo { get; }
        int Size { get; }
        IEnumerable<Attribute> Attributes { get; }
        T FindAttribute<T>() where T : Attribute;
        T FindAttribute<T>(bool recursive) where T : Attribute;
        IEnumerable<T> FindAttributes<T>() where T : Attribute;
        void AddAttribute(Attribute attribute);
        void AddAttribute(Attribute attribute, bool skipRefresh);
        object GetValue(object obj);
        void SetValue(object obj, object value);
    }

    /// <summary>Reflection-backed types info: type infos are built on demand from System.Type.</summary>
    public partial class TypesInfo : ITypesInfo
    {
        private readonly Dictionary<Type, TypeInfo> types = new Dictionary<Type, TypeInfo>();
        private readonly object sync = new object();

        public ITypeInfo FindTypeInfo(Type type)
        {
            if (type == null)
                return null;
            lock (sync)
            {
                if (!types.TryGetValue(type, out var info))
                {
                    info = new TypeInfo(type, this);
                    types.Add(type, info);
                }
                return info;
            }
        }

        public ITypeInfo FindTypeInfo(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
                return null;
            lock (sync)
            {
                var known = types.Keys.FirstOrDefault(t => t.FullName == typeName || t.AssemblyQualifiedName == typeName);
                if (known != null)
                    return types[known];
            }
            var type = Type.GetType(typeName, false);
            if (type == null)
            {
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    type = assembly.GetType(typeName, false);
                    if (type != null)
                        break;
                }
            }
            return FindTypeInfo(type);
        }

        /// <summary>Adds a type (and its base types) to the known types, as modules do with their exported types.</summary>
        public ITypeInfo RegisterEntity(Type type)
        {
            var info = FindTypeInfo(type);
            for (var baseType = type?.BaseType; baseType != null && baseType != typeof(object); baseType = baseType.BaseType)
                FindTypeInfo(baseType);
            return info;
        }

        public IEnumerable<ITypeInfo> PersistentTypes
        {
            get
            {
                lock (sync)
                    return types.Values.ToList().Where(t => t.IsPersistent || t.IsDomainComponent).Cast<ITypeInfo>().ToList();
            }
        }

        /// <summary>All type infos created so far.</summary>
        public IEnumerable<ITypeInfo> Types
        {
            get
            {
                lock (sync)
                    return types.Values.Cast<ITypeInfo>().ToList();
            }
        }

        public void RefreshInfo(Type type) => (FindTypeInfo(type) as TypeInfo)?.Refresh();

        public void RefreshInfo(ITypeInfo info) => (info as TypeInfo)?.Refresh();
    }

    /// <summary>Type info built from a System.Type; members come from its public instance properties
    /// plus members created at run time with CreateMember.</summary>
    public partial class TypeInfo : ITypeInfo
    {
        private readonly TypesInfo owner;
        private readonly List<Attribute> addedAttributes = new List<Attribute>();
        private readonly List<XafMemberInfo> createdMembers = new List<XafMemberInfo>();
        private List<XafMemberInfo> ownMembers;

        public TypeInfo(Type type, TypesInfo owner)
        {
            Type = type ?? throw new ArgumentNullException(nameof(type));
            this.owner = owner;
        }

        public Type Type { get; }
        public string Name => Type.Name;
        public string FullName => Type.FullName;
        public bool IsAbstract => Type.IsAbstract;
        public bool IsInterface => Type.IsInterface;

        public bool IsVisible
        {
            get
            {
                var browsable = FindAttribute<System.ComponentModel.BrowsableAttribute>();
                return Type.IsPublic || Type.IsNestedPublic ? browsable == null || browsable.Browsable : false;
            }
        }

        /// <summary>True for XPO classes (derived from a DevExpress.Xpo base class) not marked NonPersistent.</summary>
        public bool IsPersistent
        {
            get
            {
                if (Type.IsInterface || HasAttributeNamed("NonPersistentAttribute", false))
                    return false;
                for (var t = Type.BaseType; t != null; t = t.BaseType)
                {
                    if (t.Namespace != null && t.Namespace.StartsWith("DevExpress.Xpo", StringComparison.Ordinal))
                        return true;
                }
                return HasAttributeNamed("PersistentAttribute", false);
            }
        }

        public bool IsDomainComponent => FindAttribute<DomainComponentAttribute>() != null || IsPersistent;

        public ITypeInfo Base => Type.BaseType == null || owner == null ? null : owner.FindTypeInfo(Type.BaseType);

        public IMemberInfo KeyMember
        {
            get
            {
                var members = Members.ToList();
                return members.FirstOrDefault(m => m.IsKey)
                    ?? members.FirstOrDefault(m => m.Name == "Oid")
                    ?? members.FirstOrDefault(m => m.Name == "ID" || m.Name == "Id");
            }
        }

        public IMemberInfo DefaultMember
        {
            get
            {
                string name = null;
                foreach (var a in Attributes)
                {
                    if (a is System.ComponentModel.DefaultPropertyAttribute dp)
                        name = dp.Name;
                    else if (a.GetType().Name == "XafDefaultPropertyAttribute")
                        name = a.GetType().GetProperty("Name")?.GetValue(a) as string;
                    if (name != null)
                        break;
                }
                return name != null ? FindMember(name) : null;
            }
        }

        public IEnumerable<IMemberInfo> OwnMembers
        {
            get
            {
                EnsureMembers();
                return ownMembers.Concat(createdMembers).Cast<IMemberInfo>().ToList();
            }
        }

        public IEnumerable<IMemberInfo> Members
        {
            get
            {
                var result = new List<IMemberInfo>(OwnMembers);
                var names = new HashSet<string>(result.Select(m => m.Name));
                for (var b = Base; b != null; b = b.Base)
                {
                    foreach (var m in b.OwnMembers)
                    {
                        if (names.Add(m.Name))
                            result.Add(m);
                    }
                }
                return result;
            }
        }

        public IEnumerable<ITypeInfo> Descendants
        {
            get
            {
                if (owner == null)
                    return Enumerable.Empty<ITypeInfo>();
                return owner.Types.Where(t => t.Type != Type && Type.IsAssignableFrom(t.Type)).ToList();
            }
        }

        private Attribute[] inheritedAttributes;
        private Attribute[] ownAttributes;

        /// <summary>The type's declared (and, with <paramref name="inherit"/>, inherited) attributes, read by reflection once.</summary>
        private Attribute[] TypeAttributes(bool inherit)
        {
            if (inherit)
                return inheritedAttributes ?? (inheritedAttributes = Type.GetCustomAttributes(true).OfType<Attribute>().ToArray());
            return ownAttributes ?? (ownAttributes = Type.GetCustomAttributes(false).OfType<Attribute>().ToArray());
        }

        public IEnumerable<Attribute> Attributes =>
            TypeAttributes(true).Concat(addedAttributes).ToList();

        public IMemberInfo FindMember(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            var dot = name.IndexOf('.');
            if (dot > 0)
            {
                var first = FindMember(name.Substring(0, dot));
                return first?.MemberTypeInfo?.FindMember(name.Substring(dot + 1));
            }
            return Members.FirstOrDefault(m => m.Name == name);
        }

        public T FindAttribute<T>() where T : Attribute => FindAttribute<T>(true);

        public T FindAttribute<T>(bool recursive) where T : Attribute => FindAttributes<T>(recursive).FirstOrDefault();

        public IEnumerable<T> FindAttributes<T>() where T : Attribute => FindAttributes<T>(true);

        public IEnumerable<T> FindAttributes<T>(bool recursive)
            where T : Attribute
        {
            var own = TypeAttributes(recursive).OfType<T>().Concat(addedAttributes.OfType<T>()).ToList();
            if (recursive && Base is TypeInfo baseInfo)
                own.AddRange(baseInfo.addedAttributes.OfType<T>());
            return own;
        }

        public void AddAttribute(Attribute attribute)
        {
            if (attribute != null)
                addedAttributes.Add(attribute);
        }

        public IMemberInfo CreateMember(string memberName, Type memberType) => CreateMember(memberName, memberType, null);

        /// <summary>Adds a member that has no CLR property; its values are kept per object.
        /// The expression (a persistent alias) is stored, evaluation is the data layer's work.</summary>
        public IMemberInfo CreateMember(string memberName, Type memberType, string expression)
        {
            var existing = createdMembers.FirstOrDefault(m => m.Name == memberName);
            if (existing != null)
                return existing;
            var member = new XafMemberInfo(this, memberName, memberType, expression);
            createdMembers.Add(member);
            if (expression == null && typeof(DevExpress.Xpo.IXPSimpleObject).IsAssignableFrom(Type) && (memberType == typeof(string) || !typeof(System.Collections.IEnumerable).IsAssignableFrom(memberType)))
                DevExpress.Xpo.Metadata.XPClassInfo.AddCreatedMember(Type, memberName, memberType);
            return member;
        }

        public bool IsAssignableFrom(ITypeInfo typeInfo) => typeInfo != null && Type.IsAssignableFrom(typeInfo.Type);

        /// <summary>Drops the cached reflection members so they are read again.</summary>
        public void Refresh() => ownMembers = null;

        internal TypesInfo TypesInfo => owner;

        internal bool HasAttributeNamed(string attributeTypeName, bool inherit) =>
            TypeAttributes(inherit).Any(a => a.GetType().Name == attributeTypeName)
            || addedAttributes.Any(a => a.GetType().Name == attributeTypeName);

        private void EnsureMembers()
        {
            if (ownMembers != null)
                return;
            var flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            ownMembers = Type.GetProperties(flags)
                .Where(p => p.GetIndexParameters().Length == 0)
                .GroupBy(p => p.Name)
                .Select(g => new XafMemberInfo(this, g.First()))
                .ToList();
        }

        public override string ToString() => FullName;
    }

    /// <summary>Member info over a CLR property, or a member created at run time (values kept per object).</summary>
    public partial class XafMemberInfo : IMemberInfo
    {
        private static readonly ConditionalWeakTable<object, Dictionary<string, object>> createdValues =
            new ConditionalWeakTable<object, Dictionary<string, object>>();
        private readonly List<Attribute> addedAttributes = new List<Attribute>();
        private readonly List<Attribute> removedAttributes = new List<Attribute>();
        private readonly TypeInfo owner;

        public XafMemberInfo(TypeInfo owner, PropertyInfo property)
        {
            this.owner = owner;
            Property = property;
            Name = property.Name;
            MemberType = property.PropertyType;
        }

        public XafMemberInfo(TypeInfo owner, string name, Type memberType, string expression)
        {
            this.owner = owner;
            Name = name;
            MemberType = memberType;
            Expression = expression;
        }

        /// <summary>The CLR property behind this member; null for members created at run time.</summary>
        public PropertyInfo Property { get; }

        /// <summary>The alias expression given to CreateMember, if any.</summary>
        public string Expression { get; }

        public string Name { get; }
        public Type MemberType { get; }
        public ITypeInfo Owner => owner;
        public string BindingName => Name;

        public string DisplayName
        {
            get
            {
                var xaf = FindAttribute<XafDisplayNameAttribute>();
                if (xaf != null)
                    return xaf.DisplayName;
                var dn = FindAttribute<System.ComponentModel.DisplayNameAttribute>();
                return dn?.DisplayName ?? string.Empty;
            }
        }

        public ITypeInfo MemberTypeInfo => owner?.TypesInfo?.FindTypeInfo(MemberType);

        public bool IsPublic => Property == null || (Property.GetGetMethod() != null);

        public bool IsReadOnly => Property != null ? !Property.CanWrite || Property.GetSetMethod() == null : Expression != null;

        public bool IsVisible
        {
            get
            {
                var browsable = FindAttribute<System.ComponentModel.BrowsableAttribute>();
                return IsPublic && (browsable == null || browsable.Browsable);
            }
        }

        public bool IsKey => HasAttributeNamed("KeyAttribute");

        public bool IsPersistent
        {
            get
            {
                if (HasAttributeNamed("NonPersistentAttribute"))
                    return false;
                if (HasAttributeNamed("PersistentAttribute") || HasAttributeNamed("PersistentAliasAttribute"))
                    return HasAttributeNamed("PersistentAttribute");
                if (Property == null)
                    return Expression == null && owner != null && owner.IsPersistent;
                return owner != null && owner.IsPersistent && !IsReadOnly && !IsList;
            }
        }

        public bool IsList =>
            MemberType != typeof(string) && MemberType != typeof(byte[])
            && typeof(System.Collections.IEnumerable).IsAssignableFrom(MemberType);

        public Type ListElementType
        {
            get
            {
                if (!IsList)
                    return null;
                if (MemberType.IsArray)
                    return MemberType.GetElementType();
                for (var t = MemberType; t != null; t = t.BaseType)
                {
                    if (t.IsGenericType && t.GetGenericArguments().Length == 1)
                        return t.GetGenericArguments()[0];
                }
                var enumerable = MemberType.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
                return enumerable?.GetGenericArguments()[0];
            }
        }

        public ITypeInfo ListElementTypeInfo => ListElementType == null ? null : owner?.TypesInfo?.FindTypeInfo(ListElementType);

        public bool IsAssociation => HasAttributeNamed("AssociationAttribute");

        public bool IsAggregated => HasAttributeNamed("AggregatedAttribute");

        /// <summary>The size given by a Size/FieldSize attribute (read by property name), 100 for strings otherwise.</summary>
        public int Size
        {
            get
            {
                foreach (var a in Attributes)
                {
                    var n = a.GetType().Name;
                    if (n == "SizeAttribute" || n == "FieldSizeAttribute")
                    {
                        var p = a.GetType().GetProperty("Size");
                        if (p != null && p.GetValue(a) is int size)
                            return size;
                    }
                }
                return MemberType == typeof(string) ? 100 : 0;
            }
        }

        private Attribute[] declaredAttributes;

        public IEnumerable<Attribute> Attributes
        {
            get
            {
                // The declared attributes are read by reflection once per member (reading them is slow under Mono).
                if (declaredAttributes == null)
                    declaredAttributes = Property != null ? Property.GetCustomAttributes(true).OfType<Attribute>().ToArray() : new Attribute[0];
                IEnumerable<Attribute> declared = declaredAttributes;
                return declared.Where(a => !removedAttributes.Contains(a)).Concat(addedAttributes).ToList();
            }
        }

        public T FindAttribute<T>() where T : Attribute => FindAttribute<T>(true);

        public T FindAttribute<T>(bool recursive) where T : Attribute => Attributes.OfType<T>().FirstOrDefault();

        public IEnumerable<T> FindAttributes<T>() where T : Attribute => Attributes.OfType<T>().ToList();

        public void AddAttribute(Attribute attribute) => AddAttribute(attribute, false);

        /// <summary>
        /// In this stub skipRefresh is ignored, and the attribute is only added to the list, with
        /// no refresh whether it is true or false; in XAF, passing false refreshes the owner's type
        /// info after the attribute is added.
        /// </summary>
        public void AddAttribute(Attribute attribute, bool skipRefresh)
        {
            if (attribute != null)
                addedAttributes.Add(attribute);
        }

        public void RemoveAttribute(Attribute attribute)
        {
            if (attribute == null)
                return;
            if (!addedAttributes.Remove(attribute))
                removedAttributes.Add(attribute);
        }

        public object GetValue(object obj)
        {
            if (obj == null)
                return null;
            if (Property != null)
                return Property.GetValue(obj, null);
            // On a persistent object a created member is the object's own member value; a calculated one is its expression's value.
            if (obj is DevExpress.Xpo.XPBaseObject xpObject)
                return Expression != null ? xpObject.Evaluate(Expression) : xpObject.GetMemberValue(Name);
            var values = createdValues.GetOrCreateValue(obj);
            lock (values)
                return values.TryGetValue(Name, out var v) ? v : null;
        }

        public void SetValue(object obj, object value)
        {
            if (obj == null)
                return;
            if (Property != null)
            {
                Property.SetValue(obj, value, null);
                return;
            }
            if (obj is DevExpress.Xpo.XPBaseObject xpObject)
            {
                if (Expression == null)
                    xpObject.SetMemberValue(Name, value);
                return;
            }
            var values = createdValues.GetOrCreateValue(obj);
            lock (values)
                values[Name] = value;
        }

        private bool HasAttributeNamed(string attributeTypeName) => Attributes.Any(a => a.GetType().Name == attributeTypeName);

        public override string ToString() => Name;
    }

    /// <summary>Marks a non-persistent class (or interface) as a business type the application shows.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, Inherited = true)]
    public partial class DomainComponentAttribute : Attribute
    {
    }

    /// <summary>The caption of a class or member in the UI.</summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
    public partial class XafDisplayNameAttribute : System.ComponentModel.DisplayNameAttribute
    {
        public XafDisplayNameAttribute(string displayName) : base(displayName)
        {
        }
    }
}

namespace DevExpress.ExpressApp
{
    using DevExpress.ExpressApp.DC;

    /// <summary>The application-wide types info.</summary>
    public static partial class XafTypesInfo
    {
        private static ITypesInfo instance = new TypesInfo();

        public static ITypesInfo Instance
        {
            get => instance;
            set => instance = value ?? new TypesInfo();
        }

        public static void SetInstance(ITypesInfo typesInfo) => Instance = typesInfo;

        /// <summary>Adds a type to the application-wide types info (modules call this for their exported types).</summary>
        public static ITypeInfo RegisterEntity(Type type) => instance.RegisterEntity(type);

        /// <summary>Starts over with an empty types info (used when an application is created anew).</summary>
        public static void HardReset() => instance = new TypesInfo();
    }
}
