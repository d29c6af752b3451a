// Stand-in for DevExpress.Persistent.Base (business-object attributes, Tracing, ValueManager, Cloner...): only the members Elledex uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace DevExpress.Persistent.Base
{
    // ---------------------------------------------------------------- attributes on classes

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, Inherited = true)]
    public partial class DefaultClassOptionsAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Enum, Inherited = true)]
    public partial class ImageNameAttribute : Attribute
    {
        public ImageNameAttribute(string imageName) { ImageName = imageName; }
        public string ImageName { get; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, Inherited = true)]
    public partial class CreatableItemAttribute : Attribute
    {
        public CreatableItemAttribute() : this(true) { }
        public CreatableItemAttribute(bool isCreatableItem) { IsCreatableItem = isCreatableItem; }
        public bool IsCreatableItem { get; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, Inherited = true)]
    public partial class NavigationItemAttribute : Attribute
    {
        public NavigationItemAttribute() : this(true) { }
        public NavigationItemAttribute(bool isNavigationItem) { IsNavigationItem = isNavigationItem; }
        public NavigationItemAttribute(string groupName) : this(true) { GroupName = groupName; }
        public bool IsNavigationItem { get; }
        public string GroupName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, Inherited = true)]
    public partial class ObjectCaptionFormatAttribute : Attribute
    {
        public ObjectCaptionFormatAttribute(string formatString) { FormatString = formatString; }
        public string FormatString { get; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public partial class FileAttachmentAttribute : Attribute
    {
        public FileAttachmentAttribute(string fileDataPropertyName) { FileDataPropertyName = fileDataPropertyName; }
        public string FileDataPropertyName { get; }
    }

    // ---------------------------------------------------------------- attributes on members

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true)]
    public partial class VisibleInListViewAttribute : Attribute
    {
        public VisibleInListViewAttribute(bool value) { Value = value; }
        public bool Value { get; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true)]
    public partial class VisibleInDetailViewAttribute : Attribute
    {
        public VisibleInDetailViewAttribute(bool value) { Value = value; }
        public bool Value { get; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true)]
    public partial class VisibleInLookupListViewAttribute : Attribute
    {
        public VisibleInLookupListViewAttribute(bool value) { Value = value; }
        public bool Value { get; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Class, Inherited = true)]
    public partial class VisibleInReportsAttribute : Attribute
    {
        public VisibleInReportsAttribute() : this(true) { }
        public VisibleInReportsAttribute(bool value) { Value = value; }
        public bool Value { get; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Class, Inherited = true)]
    public partial class VisibleInDashboardsAttribute : Attribute
    {
        public VisibleInDashboardsAttribute() : this(true) { }
        public VisibleInDashboardsAttribute(bool value) { Value = value; }
        public bool Value { get; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true)]
    public partial class ImmediatePostDataAttribute : Attribute
    {
        public ImmediatePostDataAttribute() : this(true) { }
        public ImmediatePostDataAttribute(bool value) { Value = value; }
        public bool Value { get; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Class, Inherited = true)]
    public partial class NonCloneableAttribute : Attribute
    {
    }

    public enum LookupEditorMode
    {
        Auto,
        AllItems,
        Search,
        AllItemsWithSearch,
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true)]
    public partial class LookupEditorModeAttribute : Attribute
    {
        public LookupEditorModeAttribute(LookupEditorMode mode) { Mode = mode; }
        public LookupEditorMode Mode { get; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Class | AttributeTargets.Method, Inherited = true)]
    public partial class ToolTipAttribute : Attribute
    {
        public ToolTipAttribute(string toolTip) { ToolTip = toolTip; }
        public ToolTipAttribute(string toolTip, string toolTipTitle) : this(toolTip) { ToolTipTitle = toolTipTitle; }
        public string ToolTip { get; }
        public string ToolTipTitle { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Class, Inherited = true)]
    public partial class EditorAliasAttribute : Attribute
    {
        public EditorAliasAttribute(string alias) { Alias = alias; }
        public string Alias { get; }
    }

    public enum DataSourcePropertyIsNullMode
    {
        SelectAll,
        SelectNothing,
        CustomCriteria,
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true)]
    public partial class DataSourcePropertyAttribute : Attribute
    {
        public DataSourcePropertyAttribute(string dataSourceProperty) { DataSourceProperty = dataSourceProperty; }
        public DataSourcePropertyAttribute(string dataSourceProperty, DataSourcePropertyIsNullMode mode) : this(dataSourceProperty) { DataSourcePropertyIsNullMode = mode; }
        public DataSourcePropertyAttribute(string dataSourceProperty, DataSourcePropertyIsNullMode mode, string criteria) : this(dataSourceProperty, mode) { DataSourcePropertyIsNullCriteria = criteria; }
        public string DataSourceProperty { get; }
        public DataSourcePropertyIsNullMode DataSourcePropertyIsNullMode { get; set; }
        public string DataSourcePropertyIsNullCriteria { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true)]
    public partial class DataSourceCriteriaAttribute : Attribute
    {
        public DataSourceCriteriaAttribute(string dataSourceCriteria) { DataSourceCriteria = dataSourceCriteria; }
        public string DataSourceCriteria { get; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true)]
    public partial class DataSourceCriteriaPropertyAttribute : Attribute
    {
        public DataSourceCriteriaPropertyAttribute(string dataSourceCriteriaProperty) { DataSourceCriteriaProperty = dataSourceCriteriaProperty; }
        public string DataSourceCriteriaProperty { get; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true)]
    public partial class CriteriaOptionsAttribute : Attribute
    {
        public CriteriaOptionsAttribute(string objectTypeMemberName) { ObjectTypeMemberName = objectTypeMemberName; }
        public string ObjectTypeMemberName { get; }
        public string ParametersMemberName { get; set; }
    }

    public enum ExpandObjectMembers
    {
        Never,
        Always,
        InListView,
        InDetailView,
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true)]
    public partial class ExpandObjectMembersAttribute : Attribute
    {
        public ExpandObjectMembersAttribute(ExpandObjectMembers expandingMode) { ExpandingMode = expandingMode; }
        public ExpandObjectMembers ExpandingMode { get; }
    }

    public enum ImageSizeMode
    {
        Normal,
        StretchImage,
        AutoSize,
        CenterImage,
        Zoom,
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true)]
    public partial class ImageEditorAttribute : Attribute
    {
        public ImageEditorAttribute() { }
        public int ListViewImageEditorCustomHeight { get; set; }
        public int DetailViewImageEditorFixedHeight { get; set; }
        public int DetailViewImageEditorFixedWidth { get; set; }
        public ImageSizeMode ListViewImageEditorMode { get; set; }
        public ImageSizeMode DetailViewImageEditorMode { get; set; }
    }

    // ---------------------------------------------------------------- action categories

    public enum PredefinedCategory
    {
        Unspecified,
        Edit,
        RecordEdit,
        View,
        Reports,
        Tools,
        Export,
        Filters,
        FilterCriteria,
        ObjectsCreation,
        Link,
        Menu,
        Diagnostic,
        RecordsPrint,
        RecordsNavigation,
        ViewDataAccess,
        ViewsHistoryNavigation,
        ViewsNavigation,
        OpenObject,
        Save,
        Close,
        UndoRedo,
        Search,
        FullTextSearch,
        Print,
        PopupActions,
        Appearance,
        Options,
        Notifications,
    }

    // ---------------------------------------------------------------- security enums

    public enum SecurityPermissionState
    {
        Allow,
        Deny,
    }

    public enum SecurityPermissionPolicy
    {
        DenyAllByDefault,
        ReadOnlyAllByDefault,
        AllowAllByDefault,
    }

    // ---------------------------------------------------------------- design-time object validator

    /// <summary>Tells the design-time object validator to ignore one kind of issue on the class or member.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true, Inherited = true)]
    public partial class ObjectValidatorIgnoreIssueAttribute : Attribute
    {
        public ObjectValidatorIgnoreIssueAttribute(params Type[] issueTypes) { IssueTypes = issueTypes ?? Type.EmptyTypes; }
        public Type[] IssueTypes { get; }
    }

    /// <summary>Issue kind: the class' default property is neither persistent nor a persistent alias.</summary>
    public partial class ObjectValidatorDefaultPropertyIsNonPersistentNorAliased
    {
    }

    // ---------------------------------------------------------------- small interfaces

    public partial interface IFileData
    {
        string FileName { get; set; }
        int Size { get; }
        void LoadFromStream(string fileName, Stream stream);
        void SaveToStream(Stream stream);
        void Clear();
    }

    public partial interface ISupportFullName
    {
        string FullName { get; }
    }

    public partial interface IPermissionPolicyRole
    {
        string Name { get; set; }
        bool IsAdministrative { get; set; }
    }

    public partial interface IPermissionPolicyUser
    {
        string UserName { get; set; }
        bool IsActive { get; set; }
        IEnumerable<IPermissionPolicyRole> Roles { get; }
    }

    public partial interface IDashboardData
    {
        string Title { get; set; }
        string Content { get; set; }
        bool SynchronizeTitle { get; set; }
    }

    // ---------------------------------------------------------------- type converters

    /// <summary>Gives the caption shown for a class name; replaceable through LocalizedClassInfoTypeConverter.ClassCaptionProvider.</summary>
    public partial interface IClassCaptionProvider
    {
        string GetClassCaption(string className);
    }

    /// <summary>Default caption provider: the class name without namespace.</summary>
    public partial class DefaultClassCaptionProvider : IClassCaptionProvider
    {
        public virtual string GetClassCaption(string className)
        {
            if (string.IsNullOrEmpty(className)) return className;
            var cut = className.LastIndexOfAny(new[] { '.', '+' });
            return cut >= 0 ? className.Substring(cut + 1) : className;
        }
    }

    /// <summary>Converts between business-class types and their captions (for type pickers).</summary>
    public partial class LocalizedClassInfoTypeConverter : TypeConverter
    {
        public static IClassCaptionProvider ClassCaptionProvider { get; set; } = new DefaultClassCaptionProvider();

        protected virtual string GetClassCaption(string fullName)
        {
            return ClassCaptionProvider != null ? ClassCaptionProvider.GetClassCaption(fullName) : fullName;
        }

        /// <summary>The types offered: the persistent classes found in the loaded assemblies.</summary>
        protected virtual IEnumerable<Type> GetSourceTypes()
        {
            // Left out by the stand-in: ask XafTypesInfo for the exported persistent types instead of scanning assemblies.
            var result = new List<Type>();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch { continue; }
                foreach (var t in types)
                {
                    if (t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition && typeof(DevExpress.Xpo.XPBaseObject).IsAssignableFrom(t))
                        result.Add(t);
                }
            }
            return result.OrderBy(t => GetClassCaption(t.FullName), StringComparer.CurrentCulture);
        }

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context) => true;
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context) => true;

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            var list = new ArrayList { null };
            list.AddRange(GetSourceTypes().ToArray());
            return new StandardValuesCollection(list);
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) => destinationType == typeof(string) || base.CanConvertTo(context, destinationType);

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string s)
            {
                if (string.IsNullOrEmpty(s)) return null;
                foreach (var t in GetSourceTypes())
                {
                    if (GetClassCaption(t.FullName) == s || t.FullName == s) return t;
                }
                return null;
            }
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                if (value is Type t) return GetClassCaption(t.FullName);
                if (value == null) return string.Empty;
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }


    // ---------------------------------------------------------------- password hashing

    /// <summary>Salted password hashes (PBKDF2) as stored by users' SetPassword.</summary>
    public static partial class PasswordCryptographer
    {
        /// <summary>True: PBKDF2 with SHA1 and 20000 iterations; false: 10000 iterations.</summary>
        public static bool UseSHA1_20K { get; set; }

        const int SaltSize = 16;
        const int HashSize = 32;

        public static string HashPasswordDelegate(string password) => HashPassword(password);

        public static string HashPassword(string password)
        {
            if (password == null) password = string.Empty;
            var salt = new byte[SaltSize];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            int iterations = UseSHA1_20K ? 20000 : 10000;
            var hash = Derive(password, salt, iterations);
            return "PBKDF2$" + iterations.ToString(CultureInfo.InvariantCulture) + "$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(hash);
        }

        public static bool VerifyHashedPasswordDelegate(string saltedPassword, string password) => VerifyHashedPassword(saltedPassword, password);

        public static bool VerifyHashedPassword(string saltedPassword, string password)
        {
            if (password == null) password = string.Empty;
            if (string.IsNullOrEmpty(saltedPassword)) return password.Length == 0;
            var parts = saltedPassword.Split('$');
            if (parts.Length != 4 || parts[0] != "PBKDF2") return false;
            if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var iterations) || iterations <= 0) return false;
            byte[] salt, expected;
            try
            {
                salt = Convert.FromBase64String(parts[2]);
                expected = Convert.FromBase64String(parts[3]);
            }
            catch (FormatException) { return false; }
            var actual = Derive(password, salt, iterations);
            if (actual.Length != expected.Length) return false;
            int diff = 0;
            for (int i = 0; i < actual.Length; i++) diff |= actual[i] ^ expected[i];
            return diff == 0;
        }

        static byte[] Derive(string password, byte[] salt, int iterations)
        {
            using (var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), salt, iterations))
                return kdf.GetBytes(HashSize);
        }
    }

    // ---------------------------------------------------------------- cloning

    /// <summary>Copies a business object into a new object of the same session, skipping [NonCloneable] members and keys;
    /// the items of [Aggregated] collections are cloned into the copy's collection, references to an object cloned here
    /// point to its clone.</summary>
    public partial class Cloner
    {
        readonly Dictionary<object, object> clonedObjects = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);

        public virtual object CloneTo(object sourceObject, Type targetType)
        {
            if (sourceObject == null) return null;
            if (clonedObjects.TryGetValue(sourceObject, out var existing)) return existing;
            object target = CreateObject(sourceObject, targetType);
            clonedObjects[sourceObject] = target;
            CopyMemberValues(sourceObject, target);
            return target;
        }

        protected virtual object CreateObject(object sourceObject, Type targetType)
        {
            if (sourceObject is DevExpress.Xpo.XPBaseObject xp && xp.Session != null)
            {
                // The copy is made in the source's session.
                var session = xp.Session;
                var ctor = targetType.GetConstructor(new[] { session.GetType() }) ?? targetType.GetConstructor(new[] { typeof(DevExpress.Xpo.Session) });
                if (ctor != null)
                {
                    return ctor.Invoke(new object[] { session });
                }
            }
            return Activator.CreateInstance(targetType);
        }

        protected virtual bool IsCloneable(PropertyInfo sourceProperty, PropertyInfo targetProperty)
        {
            if (targetProperty == null || !targetProperty.CanWrite || targetProperty.GetIndexParameters().Length > 0) return false;
            if (sourceProperty.GetIndexParameters().Length > 0 || !sourceProperty.CanRead) return false;
            if (sourceProperty.IsDefined(typeof(NonCloneableAttribute), true)) return false;
            if (sourceProperty.IsDefined(typeof(DevExpress.Xpo.KeyAttribute), true)) return false;
            if (sourceProperty.IsDefined(typeof(DevExpress.Xpo.NonPersistentAttribute), true)) return false;
            if (sourceProperty.Name == "Oid" || sourceProperty.Name == "Session" || sourceProperty.Name == "This") return false;
            return true;
        }

        public virtual void CopyMemberValues(object sourceObject, object targetObject)
        {
            if (sourceObject == null || targetObject == null) return;
            var targetType = targetObject.GetType();
            foreach (var sp in sourceObject.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var tp = targetType.GetProperty(sp.Name, BindingFlags.Public | BindingFlags.Instance);
                if (tp != null && !tp.CanWrite && sp.IsDefined(typeof(DevExpress.Xpo.AggregatedAttribute), true) && !sp.IsDefined(typeof(NonCloneableAttribute), true)
                    && sp.GetValue(sourceObject) is IList items && tp.GetValue(targetObject) is IList targetItems)
                {
                    foreach (var item in items.Cast<object>().ToList()) targetItems.Add(CloneTo(item, item.GetType()));
                    continue;
                }
                if (!IsCloneable(sp, tp)) continue;
                if (!tp.PropertyType.IsAssignableFrom(sp.PropertyType)) continue;
                var value = sp.GetValue(sourceObject);
                try { tp.SetValue(targetObject, value != null && clonedObjects.TryGetValue(value, out var clone) ? clone : value); }
                catch (TargetInvocationException) { }
            }
        }

        sealed class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();
            public new bool Equals(object x, object y) => ReferenceEquals(x, y);
            public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }

    // ---------------------------------------------------------------- security bypass

    /// <summary>Writes a property even when the current user may not (service fields such as UpdatedBy).</summary>
    public static partial class SecuredPropertySetter
    {
        public static void SetPropertyValueWithSecurityBypass(object targetObject, string propertyName, object value)
        {
            if (targetObject == null) throw new ArgumentNullException(nameof(targetObject));
            var property = targetObject.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (property == null) throw new ArgumentException("Property '" + propertyName + "' not found on " + targetObject.GetType().FullName + ".", nameof(propertyName));
            // The stand-in security does not intercept property setters, so a plain (non-public setters included) write is the bypass.
            var setter = property.GetSetMethod(true);
            if (setter == null) throw new InvalidOperationException("Property '" + propertyName + "' is read-only.");
            setter.Invoke(targetObject, new[] { value });
        }
    }

    // ---------------------------------------------------------------- value manager

    /// <summary>A value holder whose storage (static, thread, async context) is chosen by ValueManager.ValueManagerType.</summary>
    public partial interface IValueManager<ValueType>
    {
        ValueType Value { get; set; }
        bool CanManageValue { get; }
    }

    /// <summary>Default value manager: one value per manager instance, shared by all threads.</summary>
    public partial class SimpleValueManager<ValueType> : IValueManager<ValueType>
    {
        public ValueType Value { get; set; }
        public bool CanManageValue => true;
    }

    public static partial class ValueManager
    {
        static readonly object sync = new object();
        static readonly Dictionary<string, object> managers = new Dictionary<string, object>();

        /// <summary>Generic type definition of the manager class to create (e.g. SimpleValueManager&lt;&gt;).</summary>
        public static Type ValueManagerType { get; set; } = typeof(SimpleValueManager<>);

        public static IValueManager<ValueType> GetValueManager<ValueType>(string key)
        {
            lock (sync)
            {
                var fullKey = key + "|" + typeof(ValueType).FullName;
                if (!managers.TryGetValue(fullKey, out var manager))
                {
                    var type = (ValueManagerType ?? typeof(SimpleValueManager<>)).MakeGenericType(typeof(ValueType));
                    manager = Activator.CreateInstance(type);
                    managers[fullKey] = manager;
                }
                return (IValueManager<ValueType>)manager;
            }
        }
    }

    // ---------------------------------------------------------------- tracing

    public enum FileLocation
    {
        None,
        CurrentUserApplicationDataFolder,
        ApplicationFolder,
    }

    public partial class CreateCustomTracerEventArgs : EventArgs
    {
        public Tracing Tracer { get; set; }
    }

    /// <summary>Writes the application log (LogName + ".log"); Tracing.Tracer is the active tracer.</summary>
    public partial class Tracing
    {
        static readonly object sync = new object();
        static Tracing tracer;
        static string logName = "eXpressAppFramework";

        public static event EventHandler<CreateCustomTracerEventArgs> CreateCustomTracer;
        public static event EventHandler<HandledEventArgs> CustomLogStartupInformation;

        public static string LogName
        {
            get => logName;
            set => logName = value;
        }

        public static string LocalUserAppDataPath { get; set; }

        /// <summary>The active tracer, created on first use (Initialize).</summary>
        public static Tracing Tracer
        {
            get
            {
                if (tracer == null) Initialize();
                return tracer;
            }
        }

        public TraceSwitch VerbositySwitch { get; } = new TraceSwitch("eXpressAppFramework", "XAF trace level", "3");

        public string FileName { get; private set; }

        public static FileLocation GetFileLocationFromSettings()
        {
            string setting = null;
            // app.config <appSettings><add key="TraceLogLocation" .../>; read by reflection so this assembly needs no System.Configuration reference.
            var manager = Type.GetType("System.Configuration.ConfigurationManager, System.Configuration", false);
            if (manager?.GetProperty("AppSettings")?.GetValue(null) is System.Collections.Specialized.NameValueCollection settings)
                setting = settings["TraceLogLocation"];
            if (!string.IsNullOrEmpty(setting) && Enum.TryParse<FileLocation>(setting, true, out var location)) return location;
            return FileLocation.ApplicationFolder;
        }

        public static void Initialize() => Initialize((int)TraceLevel.Info);

        public static void Initialize(int verbosityLevel)
        {
            lock (sync)
            {
                var args = new CreateCustomTracerEventArgs();
                CreateCustomTracer?.Invoke(null, args);
                var created = args.Tracer ?? new Tracing();
                // The level is always set from the argument, and the parameterless Initialize
                // passes Info. Any level given by the eXpressAppFramework switch in the
                // configuration file is therefore replaced, whereas XAF takes its log verbosity
                // from that switch.
                created.VerbositySwitch.Level = (TraceLevel)Math.Max(0, Math.Min(4, verbosityLevel));
                created.FileName = GetLogFilePath();
                tracer = created;
            }
            var startup = new HandledEventArgs();
            CustomLogStartupInformation?.Invoke(null, startup);
            if (!startup.Handled)
            {
                tracer.LogSetOfStrings("Application started", "Time: " + DateTime.Now.ToString(CultureInfo.InvariantCulture), "Machine: " + Environment.MachineName);
            }
        }

        public static void Close() => Close(false);

        public static void Close(bool clearLog)
        {
            lock (sync)
            {
                if (clearLog && tracer?.FileName != null)
                {
                    try { if (File.Exists(tracer.FileName)) File.Delete(tracer.FileName); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
                tracer = null;
            }
        }

        static string GetLogFilePath()
        {
            var name = LogName + ".log";
            if (Path.IsPathRooted(name)) return name;
            string folder = GetFileLocationFromSettings() switch
            {
                FileLocation.CurrentUserApplicationDataFolder => LocalUserAppDataPath ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                _ => AppDomain.CurrentDomain.BaseDirectory,
            };
            return Path.Combine(folder ?? string.Empty, name);
        }

        protected virtual string GetDateTimeStamp()
        {
            return DateTime.Now.ToString("dd.MM.yy HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        protected virtual string GetMessageByValueCore(string valueName, object objectValue)
        {
            return valueName + ": " + (objectValue == null ? "null" : objectValue.ToString());
        }

        protected virtual void WriteLine(string text)
        {
            var path = FileName ?? GetLogFilePath();
            lock (sync)
            {
                File.AppendAllText(path, text + Environment.NewLine);
            }
        }

        void Write(TraceLevel level, string text)
        {
            if (VerbositySwitch.Level < level) return;
            WriteLine(GetDateTimeStamp() + "\t" + text);
        }

        static string Format(string text, object[] args)
        {
            if (args == null || args.Length == 0) return text;
            try { return string.Format(CultureInfo.InvariantCulture, text, args); }
            catch (FormatException) { return text; }
        }

        /// <summary>Logs an exception through the active tracer, tagged with an id (e.g. of the object concerned; Guid.Empty = none).</summary>
        public static void LogError(Guid id, Exception exception)
        {
            if (id == Guid.Empty) Tracer.LogError(exception);
            else Tracer.LogError("[" + id + "] " + (exception == null ? "null" : exception.ToString()));
        }

        public virtual void LogError(Exception exception)
        {
            LogError(exception == null ? "null" : exception.ToString());
        }

        public virtual void LogError(string text, params object[] args) => Write(TraceLevel.Error, "Error: " + Format(text, args));

        public virtual void LogWarning(string text, params object[] args) => Write(TraceLevel.Warning, "Warning: " + Format(text, args));

        public virtual void LogText(string text, params object[] args) => Write(TraceLevel.Info, Format(text, args));

        public virtual void LogVerboseText(string text, params object[] args) => Write(TraceLevel.Verbose, Format(text, args));

        public virtual void LogSetOfStrings(params string[] args)
        {
            if (args == null) return;
            Write(TraceLevel.Info, string.Join(Environment.NewLine + "\t", args));
        }

        public virtual void LogValue(string valueName, object objectValue) => Write(TraceLevel.Info, GetMessageByValueCore(valueName, objectValue));

        public virtual void LogSubSeparator(string text) => Write(TraceLevel.Info, "---- " + text);

        public virtual void LogSeparator(string text) => Write(TraceLevel.Info, "======== " + text);
    }
}
