// Stand-in for DevExpress XPO metadata (DevExpress.Xpo.Metadata, DevExpress.Xpo.Metadata.Helpers): class/member info built by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

namespace DevExpress.Xpo.Metadata
{
    /// <summary>Converts a member value to the value kept in the data store and back.</summary>
    public abstract partial class ValueConverter
    {
        public abstract Type StorageType { get; }
        public abstract object ConvertToStorageType(object value);
        public abstract object ConvertFromStorageType(object value);
    }

    /// <summary>Holds the class infos of the persistent types known to a data layer.</summary>
    public abstract partial class XPDictionary
    {
        readonly Dictionary<Type, XPClassInfo> classes = new Dictionary<Type, XPClassInfo>();

        public ICollection Classes { get { lock (classes) return classes.Values.ToList(); } }

        public XPClassInfo GetClassInfo(Type classType)
        {
            if (classType == null) throw new ArgumentNullException(nameof(classType));
            lock (classes)
            {
                if (!classes.TryGetValue(classType, out var info))
                {
                    info = new XPClassInfo(this, classType);
                    classes[classType] = info;
                }
                return info;
            }
        }

        public XPClassInfo GetClassInfo(object theObject)
            => theObject is IXPSimpleObject xp && xp.ClassInfo != null && xp.ClassInfo.Dictionary == this ? xp.ClassInfo : GetClassInfo(theObject.GetType());

        public XPClassInfo GetClassInfo(string assemblyName, string className)
        {
            lock (classes) return classes.Values.FirstOrDefault(c => c.FullName == className);
        }

        public XPClassInfo QueryClassInfo(Type classType)
        {
            if (classType == null) return null;
            lock (classes) return classes.TryGetValue(classType, out var info) ? info : null;
        }

        public XPClassInfo[] CollectClassInfos(params Type[] types)
            => (types ?? new Type[0]).Select(GetClassInfo).ToArray();

        public XPClassInfo[] CollectClassInfos(IEnumerable<Type> types) => CollectClassInfos(types?.ToArray());

        public XPClassInfo[] CollectClassInfos(params Assembly[] assemblies)
            => CollectClassInfos((assemblies ?? new Assembly[0]).SelectMany(a => a.GetTypes())
                .Where(t => t.IsClass && typeof(IXPSimpleObject).IsAssignableFrom(t)).ToArray());
    }

    public partial class ReflectionDictionary : XPDictionary
    {
        public ReflectionDictionary() { }
    }

    /// <summary>Metadata of one persistent class: its members, key and service fields.</summary>
    public partial class XPClassInfo
    {
        readonly List<XPMemberInfo> members = new List<XPMemberInfo>();
        bool membersBuilt;

        internal XPClassInfo(XPDictionary dictionary, Type classType)
        {
            Dictionary = dictionary;
            ClassType = classType;
        }

        public XPDictionary Dictionary { get; }
        public Type ClassType { get; }
        public string FullName => ClassType.FullName;
        public string AssemblyName => ClassType.Assembly.GetName().Name;
        public string TableName => ClassType.GetCustomAttribute<PersistentAttribute>(true)?.MapTo ?? ClassType.Name;
        public bool IsAbstract => ClassType.IsAbstract;
        public bool IsPersistent => ClassType.GetCustomAttribute<NonPersistentAttribute>(false) == null;
        public XPClassInfo BaseClass => ClassType.BaseType != null && typeof(IXPSimpleObject).IsAssignableFrom(ClassType.BaseType) ? Dictionary.GetClassInfo(ClassType.BaseType) : null;

        public bool IsAssignableTo(XPClassInfo other) => other != null && other.ClassType.IsAssignableFrom(ClassType);

        public IList<XPMemberInfo> Members => new ReadOnlyCollection<XPMemberInfo>(AllMembers());
        public IList<XPMemberInfo> PersistentProperties => Members.Where(m => m.IsPersistent).ToList();
        public IList<XPMemberInfo> CollectionProperties => Members.Where(m => m.IsAssociationList).ToList();
        public IList<XPMemberInfo> ObjectProperties => Members.Where(m => m.ReferenceType != null).ToList();
        public IList<XPMemberInfo> AssociationListProperties => CollectionProperties;

        public XPMemberInfo KeyProperty
        {
            get
            {
                EnsureMembers();
                return members.FirstOrDefault(m => m.HasAttribute(typeof(KeyAttribute)))
                    ?? members.FirstOrDefault(m => m.Name == "Oid" && !m.IsAliased);
            }
        }

        public bool IsGCRecordObject
        {
            get
            {
                var attr = ClassType.GetCustomAttribute<DeferredDeletionAttribute>(true);
                if (attr != null) return attr.Enabled;
                return typeof(XPCustomObject).IsAssignableFrom(ClassType);
            }
        }

        public bool HasOptimisticLocking
        {
            get
            {
                var attr = ClassType.GetCustomAttribute<OptimisticLockingAttribute>(true);
                if (attr != null) return attr.Enabled;
                return typeof(XPCustomObject).IsAssignableFrom(ClassType);
            }
        }

        public string OptimisticLockFieldName => HasOptimisticLocking ? Helpers.ServiceField.OptimisticLockFieldName : null;
        public XPMemberInfo OptimisticLockField => HasOptimisticLocking ? FindMember(Helpers.ServiceField.OptimisticLockFieldName) : null;
        public XPMemberInfo GetMember(string memberName)
            => FindMember(memberName) ?? throw new ArgumentException($"Member '{memberName}' not found in class '{FullName}'.", nameof(memberName));

        public XPMemberInfo FindMember(string memberName)
        {
            if (string.IsNullOrEmpty(memberName)) return null;
            var all = AllMembers();
            var dot = memberName.IndexOf('.');
            if (dot < 0) return all.FirstOrDefault(m => m.Name == memberName);
            var first = all.FirstOrDefault(m => m.Name == memberName.Substring(0, dot));
            return first?.ReferenceType?.FindMember(memberName.Substring(dot + 1));
        }

        public XPMemberInfo GetPersistentMember(string memberName) => FindMember(memberName) is XPMemberInfo m && m.IsPersistent ? m : null;

        public Attribute FindAttributeInfo(Type attributeType) => ClassType.GetCustomAttributes(attributeType, true).Cast<Attribute>().FirstOrDefault();
        public bool HasAttribute(Type attributeType) => FindAttributeInfo(attributeType) != null;

        /// <summary>True when any member of the object was changed since it was loaded or saved.</summary>
        public bool HasModifications(object theObject) => Members.Any(m => m.GetModified(theObject));

        public object CreateNewObject(Session session) => Activator.CreateInstance(ClassType, session);

        /// <summary>True for a class whose objects the store keeps: persistent, not abstract, with a key.</summary>
        internal bool IsStored => IsPersistent && !IsAbstract && KeyProperty != null;

        // Members XAF creates at run time (ITypeInfo.CreateMember) on persistent classes, for every dictionary; their values are kept in the objects' value store.
        static readonly Dictionary<Type, Dictionary<string, Type>> createdMembers = new Dictionary<Type, Dictionary<string, Type>>();
        static int createdVersion;
        readonly Dictionary<string, XPMemberInfo> createdInfos = new Dictionary<string, XPMemberInfo>();

        /// <summary>A stored member without a CLR property, added to a persistent class at run time.</summary>
        public static void AddCreatedMember(Type classType, string name, Type memberType)
        {
            lock (createdMembers)
            {
                if (!createdMembers.TryGetValue(classType, out var byName)) createdMembers[classType] = byName = new Dictionary<string, Type>();
                byName[name] = memberType;
                createdVersion++;
            }
        }

        List<XPMemberInfo> AllMembers()
        {
            EnsureMembers();
            lock (createdMembers)
            {
                var created = createdMembers.Where(p => p.Key.IsAssignableFrom(ClassType)).SelectMany(p => p.Value).Where(c => members.All(m => m.Name != c.Key)).ToList();
                if (created.Count == 0) return members;
                foreach (var c in created.Where(c => !createdInfos.ContainsKey(c.Key))) createdInfos[c.Key] = new Helpers.CreatedMemberInfo(this, c.Key, c.Value);
                return members.Concat(createdInfos.Values).ToList();
            }
        }

        DB.DBTable table;
        int tableVersion;
        /// <summary>The class's table: a column for each persistent member, its own and inherited.</summary>
        internal DB.DBTable Table
        {
            get
            {
                if (table != null && tableVersion == createdVersion) return table;
                tableVersion = createdVersion;
                var t = new DB.DBTable(TableName) { ObjectType = ClassType };
                foreach (var m in PersistentProperties.GroupBy(m => m.MappingField).Select(g => g.First()))
                    t.Columns.Add(new DB.DBColumn(m.MappingField, m.MemberType == typeof(string) ? m.MappingFieldSize : 0) { StorageType = m.StorageType });
                return table = t;
            }
        }
        public object GetId(object obj) => KeyProperty?.GetValue(obj);

        public override string ToString() => FullName;

        void EnsureMembers()
        {
            if (membersBuilt) return;
            lock (members)
            {
                if (membersBuilt) return;
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var seen = new HashSet<string>();
                for (var t = ClassType; t != null && t != typeof(object); t = t.BaseType)
                {
                    foreach (var p in t.GetProperties(flags | BindingFlags.DeclaredOnly))
                    {
                        if (p.GetIndexParameters().Length > 0) continue;
                        bool isPublic = p.GetMethod?.IsPublic == true;
                        if (!isPublic && p.GetCustomAttribute<PersistentAttribute>(true) == null) continue;
                        if (p.DeclaringType == typeof(PersistentBase) || p.DeclaringType == typeof(XPBaseObject)) continue;
                        // A read-only property hiding a stored one ('new Oid => base.Oid') leaves the stored one the member.
                        var hiding = members.FindIndex(m => m.Name == p.Name);
                        if (hiding >= 0 && (members[hiding].IsPersistent || !new XPMemberInfo(this, p).IsPersistent)) continue;
                        if (hiding >= 0) members.RemoveAt(hiding);
                        seen.Add(p.Name);
                        members.Add(new XPMemberInfo(this, p));
                    }
                    foreach (var f in t.GetFields(flags | BindingFlags.DeclaredOnly))
                    {
                        if (seen.Contains(f.Name) || f.GetCustomAttribute<PersistentAttribute>(true) == null) continue;
                        seen.Add(f.Name);
                        members.Add(new XPMemberInfo(this, f));
                    }
                }
                if (HasOptimisticLocking && !seen.Contains(Helpers.ServiceField.OptimisticLockFieldName))
                    members.Add(new Helpers.ServiceField(this, Helpers.ServiceField.OptimisticLockFieldName));
                if (IsGCRecordObject && !seen.Contains(Helpers.ServiceField.GCRecordFieldName))
                    members.Add(new Helpers.ServiceField(this, Helpers.ServiceField.GCRecordFieldName));
                membersBuilt = true;
            }
        }
    }

    /// <summary>Metadata of one member (property, persistent field or service field).</summary>
    public partial class XPMemberInfo
    {
        readonly PropertyInfo property;
        readonly FieldInfo fieldInfo;

        protected XPMemberInfo(XPClassInfo owner, string name, Type memberType)
        {
            Owner = owner; Name = name; MemberType = memberType;
        }

        internal XPMemberInfo(XPClassInfo owner, PropertyInfo property) : this(owner, property.Name, property.PropertyType) { this.property = property; }
        internal XPMemberInfo(XPClassInfo owner, FieldInfo fieldInfo) : this(owner, fieldInfo.Name, fieldInfo.FieldType) { this.fieldInfo = fieldInfo; }

        public XPClassInfo Owner { get; }
        public string Name { get; }
        public Type MemberType { get; }
        /// <summary>The type of the value kept in the store: a reference's key type, an enum's number, a converter's type.</summary>
        public Type StorageType
        {
            get
            {
                if (ReferenceType != null) return ReferenceType.KeyProperty?.StorageType ?? typeof(object);
                if (Converter != null) return Converter.StorageType;
                var type = Nullable.GetUnderlyingType(MemberType) ?? MemberType;
                return type.IsEnum ? Enum.GetUnderlyingType(type) : type == typeof(char) ? typeof(string) : type;
            }
        }

        MemberInfo Member => (MemberInfo)property ?? fieldInfo;

        readonly List<Attribute> addedAttributes = new List<Attribute>();

        /// <summary>Adds an attribute at run time; it takes precedence over declared attributes of the same type.</summary>
        public void AddAttribute(Attribute attribute)
        {
            if (attribute == null) throw new ArgumentNullException(nameof(attribute));
            lock (addedAttributes) addedAttributes.Add(attribute);
        }

        public Attribute FindAttributeInfo(Type attributeType)
        {
            lock (addedAttributes)
            {
                var added = addedAttributes.LastOrDefault(attributeType.IsInstanceOfType);
                if (added != null) return added;
            }
            return Member == null ? null : Member.GetCustomAttributes(attributeType, true).Cast<Attribute>().FirstOrDefault();
        }
        public bool HasAttribute(Type attributeType) => FindAttributeInfo(attributeType) != null;
        public T FindAttribute<T>() where T : Attribute => (T)FindAttributeInfo(typeof(T));

        public virtual bool IsKey => HasAttribute(typeof(KeyAttribute)) || (Name == "Oid" && Owner.KeyProperty == this);
        public bool IsAutoGenerate => (FindAttributeInfo(typeof(KeyAttribute)) as KeyAttribute)?.AutoGenerate ?? (Name == "Oid");
        public bool IsAliased => HasAttribute(typeof(PersistentAliasAttribute));
        public string AliasExpression => (FindAttributeInfo(typeof(PersistentAliasAttribute)) as PersistentAliasAttribute)?.AliasExpression;
        public bool IsCollection => typeof(IEnumerable).IsAssignableFrom(MemberType) && MemberType != typeof(string) && MemberType != typeof(byte[]);
        public bool IsAssociation => HasAttribute(typeof(AssociationAttribute));
        public bool IsAssociationList => IsAssociation && IsCollection;
        public bool IsManyToMany => IsAssociationList && GetAssociatedMember()?.IsAssociationList == true;
        public bool IsAggregated => HasAttribute(typeof(AggregatedAttribute));
        public bool IsDelayed => HasAttribute(typeof(DelayedAttribute));
        public bool IsPublic => property?.GetMethod?.IsPublic == true || fieldInfo?.IsPublic == true;
        public virtual bool IsReadOnly => property != null ? !property.CanWrite : fieldInfo != null && fieldInfo.IsInitOnly;
        public int MappingFieldSize => (FindAttributeInfo(typeof(SizeAttribute)) as SizeAttribute)?.Size ?? (MemberType == typeof(string) ? SizeAttribute.DefaultStringMappingFieldSize : 0);
        public string MappingField => (FindAttributeInfo(typeof(PersistentAttribute)) as PersistentAttribute)?.MapTo ?? Name;
        public ValueConverter Converter => (FindAttributeInfo(typeof(ValueConverterAttribute)) as ValueConverterAttribute)?.Converter;

        public virtual bool IsPersistent
        {
            get
            {
                if (HasAttribute(typeof(NonPersistentAttribute)) || IsAliased || IsCollection) return false;
                if (HasAttribute(typeof(PersistentAttribute))) return true;
                return property != null && property.CanWrite && property.SetMethod != null;
            }
        }

        /// <summary>Class info of the referenced persistent class, or null for simple members.</summary>
        public XPClassInfo ReferenceType => typeof(IXPSimpleObject).IsAssignableFrom(MemberType) ? Owner.Dictionary.GetClassInfo(MemberType) : null;

        /// <summary>Class info of the elements of an association collection.</summary>
        public XPClassInfo CollectionElementType
        {
            get
            {
                if (!IsCollection) return null;
                var attrType = (FindAttributeInfo(typeof(AssociationAttribute)) as AssociationAttribute)?.ElementType;
                var elementType = attrType ?? MemberType.GetInterfaces().Concat(new[] { MemberType })
                    .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                    .Select(i => i.GetGenericArguments()[0]).FirstOrDefault();
                return elementType != null ? Owner.Dictionary.GetClassInfo(elementType) : null;
            }
        }

        /// <summary>The member at the other end of this member's association.</summary>
        public XPMemberInfo GetAssociatedMember()
        {
            var name = (FindAttributeInfo(typeof(AssociationAttribute)) as AssociationAttribute)?.Name;
            if (name == null) return null;
            var other = IsCollection ? CollectionElementType : ReferenceType;
            return other?.Members.FirstOrDefault(m => m != this && (m.FindAttributeInfo(typeof(AssociationAttribute)) as AssociationAttribute)?.Name == name);
        }

        public virtual object GetValue(object theObject)
        {
            if (theObject == null) return null;
            if (property != null) return property.GetValue(theObject, null);
            if (fieldInfo != null) return fieldInfo.GetValue(theObject);
            return null;
        }

        public virtual void SetValue(object theObject, object theValue)
        {
            if (theObject == null) return;
            if (property != null && property.CanWrite) property.SetValue(theObject, theValue, null);
            else if (fieldInfo != null) fieldInfo.SetValue(theObject, theValue);
        }

        /// <summary>True when the member was changed since the object was last loaded or saved.</summary>
        public bool GetModified(object theObject) => theObject is PersistentBase pb && pb.IsMemberModified(Name);
        public void ResetModified(object theObject) { if (theObject is PersistentBase pb) pb.ResetMemberModified(Name); }
        /// <summary>The value the member had before its first change since load/save (null when unchanged).</summary>
        public object GetOldValue(object theObject) => (theObject as PersistentBase)?.GetOldValue(Name);

        /// <summary>The [DisplayName] of the member, or an empty string.</summary>
        public string DisplayName => (FindAttributeInfo(typeof(System.ComponentModel.DisplayNameAttribute)) as System.ComponentModel.DisplayNameAttribute)?.DisplayName ?? string.Empty;

        public override string ToString() => Name;
    }
}

namespace DevExpress.Xpo.Metadata.Helpers
{
    /// <summary>A stored member created at run time: its value is kept in the object's value store.</summary>
    public partial class CreatedMemberInfo : XPMemberInfo
    {
        public CreatedMemberInfo(XPClassInfo owner, string name, Type memberType) : base(owner, name, memberType) { }

        public override bool IsPersistent => true;
        public override bool IsReadOnly => false;

        public override object GetValue(object theObject) => (theObject as PersistentBase)?.GetStoredValue(Name);
        public override void SetValue(object theObject, object theValue) => (theObject as PersistentBase)?.SetStoredValue(Name, theValue);
    }

    /// <summary>Members XPO adds itself: OptimisticLockField and GCRecord.</summary>
    public partial class ServiceField : XPMemberInfo
    {
        public const string OptimisticLockFieldName = "OptimisticLockField";
        public const string GCRecordFieldName = "GCRecord";

        public ServiceField(XPClassInfo owner, string name) : base(owner, name, typeof(int?)) { }

        public override bool IsPersistent => true;
        public override bool IsKey => false;
        public override bool IsReadOnly => false;

        public override object GetValue(object theObject) => (theObject as PersistentBase)?.GetServiceField(Name);
        public override void SetValue(object theObject, object theValue) => (theObject as PersistentBase)?.SetServiceField(Name, (int?)theValue);
    }
}
