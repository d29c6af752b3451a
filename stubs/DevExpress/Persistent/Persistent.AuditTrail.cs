// Stand-in for the XPO audit trail (DevExpress.Persistent.AuditTrail, DevExpress.Persistent.BaseImpl.AuditTrail and the audit classes of DevExpress.Persistent.BaseImpl): only the members Elledex uses.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.AuditTrail;
using DevExpress.Xpo;

namespace DevExpress.Persistent.AuditTrail
{
    /// <summary>Which types and members are audited: every persistent type with all its members, less what is removed.</summary>
    public partial class AuditTrailSettings
    {
        readonly HashSet<Type> removedTypes = new HashSet<Type>();
        readonly Dictionary<Type, HashSet<string>> removedProperties = new Dictionary<Type, HashSet<string>>();

        public void RemoveType(Type type)
        {
            if (type != null) removedTypes.Add(type);
        }

        public void RemoveProperties(Type type, params string[] properties)
        {
            if (type == null || properties == null) return;
            if (!removedProperties.TryGetValue(type, out var members)) removedProperties[type] = members = new HashSet<string>();
            members.UnionWith(properties);
        }

        public bool IsTypeToAudit(Type type) => type != null && !removedTypes.Any(t => t.IsAssignableFrom(type));

        public bool IsPropertyToAudit(Type type, string property)
            => IsTypeToAudit(type) && !removedProperties.Any(p => p.Key.IsAssignableFrom(type) && p.Value.Contains(property));
    }

    public partial class CustomizeAuditTrailSettingsEventArgs : EventArgs
    {
        public CustomizeAuditTrailSettingsEventArgs(AuditTrailSettings auditTrailSettings) { AuditTrailSettings = auditTrailSettings; }
        public AuditTrailSettings AuditTrailSettings { get; }
    }

    public enum ObjectAuditingMode
    {
        Full,
        Lightweight,
        CreationOnly,
    }
}

namespace DevExpress.Persistent.BaseImpl.AuditTrail
{
    /// <summary>The audit trail service of an application; raises CustomizeAuditTrailSettings once before the settings are first used.</summary>
    public partial class AuditTrailService
    {
        static readonly AuditTrailService defaultService = new AuditTrailService();

        AuditTrailSettings settings;

        public static AuditTrailService GetService(IServiceProvider serviceProvider)
        {
            return serviceProvider?.GetService(typeof(AuditTrailService)) as AuditTrailService ?? defaultService;
        }

        /// <summary>
        /// Audit never reads this mode, so Lightweight and CreationOnly record the same rows as
        /// Full in this stub; in DevExpress, CreationOnly logs only the creation of objects.
        /// </summary>
        public ObjectAuditingMode ObjectAuditingMode { get; set; } = ObjectAuditingMode.Full;

        public event EventHandler<CustomizeAuditTrailSettingsEventArgs> CustomizeAuditTrailSettings;

        public AuditTrailSettings Settings
        {
            get
            {
                if (settings == null)
                {
                    settings = new AuditTrailSettings();
                    CustomizeAuditTrailSettings?.Invoke(this, new CustomizeAuditTrailSettingsEventArgs(settings));
                }
                return settings;
            }
        }

        /// <summary>Forgets the settings so CustomizeAuditTrailSettings is raised again.</summary>
        public void ResetSettings() => settings = null;

        /// <summary>Records, in each commit of the session, the creation, every changed member (old and new value) and the
        /// deletion of the audited objects, as AuditDataItemPersistent rows with the user and the time.</summary>
        public void BeginSessionAudit(Session session)
        {
            // The audit rows are created inside the session's own save and delete events, so they
            // are committed with the same commit and no SaveAuditData call is needed here, unlike
            // DevExpress, where the collected audit data is written by SaveAuditData.
            session.ObjectSaving += (s, e) => Audit(session, e.Object, session.IsNewObject(e.Object) ? "ObjectCreated" : null);
            session.ObjectDeleting += (s, e) => Audit(session, e.Object, "ObjectDeleted");
        }

        void Audit(Session session, object obj, string operation)
        {
            if (obj is AuditDataItemPersistent || obj is AuditedObjectWeakReference || !Settings.IsTypeToAudit(obj.GetType())) return;
            var changed = operation != null ? new List<DevExpress.Xpo.Metadata.XPMemberInfo>()
                : session.GetClassInfo(obj).PersistentProperties.Where(m => !(m is DevExpress.Xpo.Metadata.Helpers.ServiceField) && m.GetModified(obj) && Settings.IsPropertyToAudit(obj.GetType(), m.Name)).ToList();
            if (operation == null && changed.Count == 0) return;
            var key = session.GetKeyValue(obj);
            var target = (AuditedObjectWeakReference)session.LoadObjects(typeof(AuditedObjectWeakReference), key is int ? "IntId" : "GuidId", key).FirstOrDefault()
                ?? new AuditedObjectWeakReference(session, obj);
            void Add(string operationType, string property, object oldValue, object newValue) => new AuditDataItemPersistent(session)
            {
                AuditedObject = target, OperationType = operationType, PropertyName = property, OldValue = oldValue?.ToString(), NewValue = newValue?.ToString(),
                ModifiedOn = DateTime.Now, UserName = DevExpress.ExpressApp.SecuritySystem.CurrentUserName,
            };
            if (operation != null) Add(operation, null, null, null);
            foreach (var m in changed) Add("ObjectChanged", m.Name, m.GetOldValue(obj), m.GetValue(obj));
        }
    }
}

namespace DevExpress.Persistent.BaseImpl
{
    /// <summary>Reference to an audited object (type name + key).</summary>
    public partial class AuditedObjectWeakReference : BaseObject
    {
        string targetTypeName;
        string targetKey;
        Guid? guidId;
        int? intId;
        string displayName;

        public AuditedObjectWeakReference(Session session) : base(session) { }

        public AuditedObjectWeakReference(Session session, object target) : base(session)
        {
            if (target == null) return;
            TargetTypeName = target.GetType().FullName;
            var key = target.GetType().GetProperty("Oid")?.GetValue(target);
            TargetKey = key?.ToString();
            if (key is Guid g) GuidId = g;
            if (key is int i) IntId = i;
            DisplayName = target.ToString();
        }

        [Size(512)]
        public string TargetTypeName { get => targetTypeName; set => SetPropertyValue(nameof(TargetTypeName), ref targetTypeName, value); }

        [Size(256)]
        public string TargetKey { get => targetKey; set => SetPropertyValue(nameof(TargetKey), ref targetKey, value); }

        [Indexed]
        public Guid? GuidId { get => guidId; set => SetPropertyValue(nameof(GuidId), ref guidId, value); }

        [Indexed]
        public int? IntId { get => intId; set => SetPropertyValue(nameof(IntId), ref intId, value); }

        [Size(SizeAttribute.Unlimited)]
        public string DisplayName { get => displayName; set => SetPropertyValue(nameof(DisplayName), ref displayName, value); }

        [Association("AuditedObjectWeakReference-AuditDataItems"), Aggregated]
        public XPCollection<AuditDataItemPersistent> AuditDataItems => GetCollection<AuditDataItemPersistent>(nameof(AuditDataItems));

        /// <summary>Loads the audit records of the object into the session (the records are returned).</summary>
        public static IList<AuditDataItemPersistent> GetAuditTrail(Session session, object obj)
        {
            var key = session.GetKeyValue(obj);
            return session.LoadObjects(typeof(AuditedObjectWeakReference), key is int ? "IntId" : "GuidId", key)
                .SelectMany(r => ((AuditedObjectWeakReference)r).AuditDataItems).ToList();
        }
    }

    /// <summary>One recorded change of an audited object.</summary>
    public partial class AuditDataItemPersistent : BaseObject
    {
        DateTime modifiedOn;
        string operationType;
        string userName;
        string description;
        AuditedObjectWeakReference auditedObject;
        string propertyName;
        /// <summary>
        /// Old and new values are kept only as their ToString text; the DevExpress class also keeps
        /// OldObject and NewObject references for values that are objects, which this stub does not
        /// have.
        /// </summary>
        string oldValue;
        string newValue;

        public AuditDataItemPersistent(Session session) : base(session) { }

        [Indexed]
        public DateTime ModifiedOn { get => modifiedOn; set => SetPropertyValue(nameof(ModifiedOn), ref modifiedOn, value); }

        [Indexed, Size(100)]
        public string OperationType { get => operationType; set => SetPropertyValue(nameof(OperationType), ref operationType, value); }

        [Size(100)]
        public string UserName { get => userName; set => SetPropertyValue(nameof(UserName), ref userName, value); }

        [Size(2048)]
        public string Description { get => description; set => SetPropertyValue(nameof(Description), ref description, value); }

        [Association("AuditedObjectWeakReference-AuditDataItems")]
        public AuditedObjectWeakReference AuditedObject { get => auditedObject; set => SetPropertyValue(nameof(AuditedObject), ref auditedObject, value); }

        [Size(100)]
        public string PropertyName { get => propertyName; set => SetPropertyValue(nameof(PropertyName), ref propertyName, value); }

        [Size(1024)]
        public string OldValue { get => oldValue; set => SetPropertyValue(nameof(OldValue), ref oldValue, value); }

        [Size(1024)]
        public string NewValue { get => newValue; set => SetPropertyValue(nameof(NewValue), ref newValue, value); }
    }
}
