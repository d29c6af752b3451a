// Stand-in for DevExpress.Persistent.BaseImpl (XPO business-class library: BaseObject, Event, Resource, FileData, ReportDataV2, ModelDifference, audit trail...): only the members Elledex uses.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.Base.General;
using DevExpress.Xpo;

namespace DevExpress.Persistent.BaseImpl
{
    /// <summary>When BaseObject assigns a new Guid to Oid.</summary>
    public enum OidInitializationMode
    {
        OnSaving,
        AfterConstruction,
    }

    /// <summary>Base persistent class with a Guid key "Oid".</summary>
    [NonPersistent]
    public partial class BaseObject : XPCustomObject
    {
        public static OidInitializationMode OidInitializationMode { get; set; } = OidInitializationMode.AfterConstruction;

        Guid oid = Guid.Empty;

        public BaseObject(Session session) : base(session) { }

        [Persistent("Oid"), Key(true), Browsable(false), MemberDesignTimeVisibility(false)]
        public Guid Oid
        {
            get => oid;
            set => oid = value;
        }

        public override void AfterConstruction()
        {
            base.AfterConstruction();
            if (OidInitializationMode == OidInitializationMode.AfterConstruction && oid == Guid.Empty)
                oid = Guid.NewGuid();
        }

        protected override void OnSaving()
        {
            base.OnSaving();
            if (oid == Guid.Empty)
                oid = Guid.NewGuid();
        }
    }

    /// <summary>A scheduler appointment.</summary>
    [DefaultClassOptions]
    [ImageName("BO_Scheduler")]
    public partial class Event : BaseObject, IEvent, IRecurrentEvent
    {
        string subject;
        string description;
        DateTime startOn;
        DateTime endOn;
        bool allDay;
        string location;
        int label;
        int status;
        int type;
        string recurrenceInfoXml;
        Event recurrencePattern;

        public Event(Session session) : base(session) { }

        public override void AfterConstruction()
        {
            base.AfterConstruction();
            startOn = DateTime.Now;
            endOn = startOn.AddHours(1);
        }

        [Size(250)]
        public string Subject { get => subject; set => SetPropertyValue(nameof(Subject), ref subject, value); }

        [Size(SizeAttribute.Unlimited)]
        public string Description { get => description; set => SetPropertyValue(nameof(Description), ref description, value); }

        [Indexed]
        public DateTime StartOn { get => startOn; set => SetPropertyValue(nameof(StartOn), ref startOn, value); }

        [Indexed]
        public DateTime EndOn { get => endOn; set => SetPropertyValue(nameof(EndOn), ref endOn, value); }

        [ImmediatePostData]
        public bool AllDay { get => allDay; set => SetPropertyValue(nameof(AllDay), ref allDay, value); }

        public string Location { get => location; set => SetPropertyValue(nameof(Location), ref location, value); }

        public int Label { get => label; set => SetPropertyValue(nameof(Label), ref label, value); }

        public int Status { get => status; set => SetPropertyValue(nameof(Status), ref status, value); }

        [Browsable(false)]
        public int Type { get => type; set => SetPropertyValue(nameof(Type), ref type, value); }

        [Browsable(false), NonPersistent]
        public object AppointmentId => Oid;

        [Association("Event-Resource")]
        public XPCollection<Resource> Resources => GetCollection<Resource>(nameof(Resources));

        /// <summary>The Ids of Resources as an XML list (the scheduler's resource storage format).</summary>
        [NonPersistent, Browsable(false)]
        public virtual string ResourceId
        {
            get
            {
                var ids = Resources.Select(r => "<ResourceId Type=\"System.Guid\" Value=\"" + r.Oid + "\" />");
                return "<ResourceIds>" + string.Concat(ids) + "</ResourceIds>";
            }
            // The setter ignores its value, so assigning resource XML leaves Resources unchanged
            // and the getter goes on listing the current Resources, not the assigned IDs.
            set
            {
                // Left out by the stand-in: parse the XML and sync Resources through the session.
            }
        }

        [Size(SizeAttribute.Unlimited), Browsable(false)]
        public string RecurrenceInfoXml { get => recurrenceInfoXml; set => SetPropertyValue(nameof(RecurrenceInfoXml), ref recurrenceInfoXml, value); }

        [Browsable(false)]
        public Event RecurrencePattern { get => recurrencePattern; set => SetPropertyValue(nameof(RecurrencePattern), ref recurrencePattern, value); }

        IRecurrentEvent IRecurrentEvent.RecurrencePattern
        {
            get => RecurrencePattern;
            set => RecurrencePattern = value as Event;
        }
    }

    /// <summary>A scheduler resource.</summary>
    [DefaultClassOptions]
    [ImageName("BO_Resource")]
    public partial class Resource : BaseObject, IResource
    {
        string caption;
        int color;

        public Resource(Session session) : base(session) { }

        public override void AfterConstruction()
        {
            base.AfterConstruction();
            color = Color.White.ToArgb();
        }

        [Browsable(false)]
        public object Id => Oid;

        public string Caption { get => caption; set => SetPropertyValue(nameof(Caption), ref caption, value); }

        [Browsable(false)]
        public int OleColor => ColorTranslator.ToOle(Color.FromArgb(color));

        [NonPersistent]
        public Color Color
        {
            get => Color.FromArgb(color);
            set => SetPropertyValue(nameof(Color), ref color, value.ToArgb());
        }

        [Association("Event-Resource")]
        public XPCollection<Event> Events => GetCollection<Event>(nameof(Events));
    }

    /// <summary>A free-text note.</summary>
    [DefaultClassOptions]
    [ImageName("BO_Note")]
    public partial class Note : BaseObject
    {
        string author;
        DateTime dateTime;
        string text;

        public Note(Session session) : base(session) { }

        public override void AfterConstruction()
        {
            base.AfterConstruction();
            dateTime = DateTime.Now;
        }

        public string Author { get => author; set => SetPropertyValue(nameof(Author), ref author, value); }
        public DateTime DateTime { get => dateTime; set => SetPropertyValue(nameof(DateTime), ref dateTime, value); }
        [Size(SizeAttribute.Unlimited)]
        public string Text { get => text; set => SetPropertyValue(nameof(Text), ref text, value); }
    }

    /// <summary>A hierarchical category.</summary>
    public partial class HCategory : BaseObject, IHCategory
    {
        string name;
        HCategory parent;

        public HCategory(Session session) : base(session) { }

        public string Name { get => name; set => SetPropertyValue(nameof(Name), ref name, value); }

        [Association("HCategory-Children")]
        public HCategory Parent { get => parent; set => SetPropertyValue(nameof(Parent), ref parent, value); }

        [Association("HCategory-Children"), Aggregated]
        public XPCollection<HCategory> Children => GetCollection<HCategory>(nameof(Children));

        ITreeNode ITreeNode.Parent => Parent;
        /// <summary>
        /// Each call returns a new BindingList copied from Children, so items added to or removed
        /// from it never reach the persistent collection or its association; XPCollection itself
        /// implements IBindingList and would carry such edits through.
        /// </summary>
        IBindingList ITreeNode.Children => new BindingList<HCategory>(Children.ToList());
        IHCategory IHCategory.Parent { get => Parent; set => Parent = value as HCategory; }
    }

    /// <summary>A file stored in the database.</summary>
    [DefaultProperty(nameof(FileName))]
    public partial class FileData : BaseObject, IFileData, IEmptyCheckable
    {
        string fileName = string.Empty;
        byte[] content;
        int size;

        public FileData(Session session) : base(session) { }

        [Size(260)]
        public string FileName { get => fileName; set => SetPropertyValue(nameof(FileName), ref fileName, value); }

        [Persistent, Delayed(true), Browsable(false)]
        public byte[] Content
        {
            get => content;
            set
            {
                SetPropertyValue(nameof(Content), ref content, value);
                size = value?.Length ?? 0;
            }
        }

        [Persistent]
        public int Size { get => size; private set => SetPropertyValue(nameof(Size), ref size, value); }

        [NonPersistent, Browsable(false)]
        public bool IsEmpty => string.IsNullOrEmpty(FileName);

        public virtual void LoadFromStream(string fileName, Stream stream)
        {
            FileName = fileName;
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                Content = ms.ToArray();
            }
        }

        public virtual void SaveToStream(Stream stream)
        {
            if (Content != null) stream.Write(Content, 0, Content.Length);
            stream.Flush();
        }

        public void Clear()
        {
            Content = null;
            FileName = string.Empty;
        }

        public override string ToString() => FileName;
    }

    /// <summary>Implemented by objects that can tell whether they hold a value (e.g. an empty FileData).</summary>
    public partial interface IEmptyCheckable
    {
        bool IsEmpty { get; }
    }

    /// <summary>Base class for objects that carry one attached file.</summary>
    [FileAttachment(nameof(File))]
    public abstract partial class FileAttachmentBase : BaseObject
    {
        FileData file;

        protected FileAttachmentBase(Session session) : base(session) { }

        [Aggregated, ExpandObjectMembers(ExpandObjectMembers.Never)]
        public FileData File { get => file; set => SetPropertyValue(nameof(File), ref file, value); }
    }

    /// <summary>A report layout stored in the database (ReportsV2).</summary>
    public partial class ReportDataV2 : BaseObject
    {
        string displayName;
        byte[] content;
        string dataTypeName;
        bool isInplaceReport;
        Type predefinedReportType;
        string parametersObjectTypeName;

        public ReportDataV2(Session session) : base(session) { }

        public ReportDataV2(Session session, Type dataType) : base(session) { DataType = dataType; }

        [Size(SizeAttribute.Unlimited), Delayed(true), Browsable(false)]
        public byte[] Content { get => content; set => SetPropertyValue(nameof(Content), ref content, value); }

        [Persistent("Name")]
        public string DisplayName { get => displayName; set => SetPropertyValue(nameof(DisplayName), ref displayName, value); }

        [Browsable(false)]
        public string DataTypeName { get => dataTypeName; set => SetPropertyValue(nameof(DataTypeName), ref dataTypeName, value); }

        [NonPersistent]
        public Type DataType
        {
            get => string.IsNullOrEmpty(DataTypeName) ? null : (Type)new DevExpress.ExpressApp.Utils.TypeToStringConverter().ConvertFromStorageType(DataTypeName);
            set => DataTypeName = value?.FullName;
        }

        public bool IsInplaceReport { get => isInplaceReport; set => SetPropertyValue(nameof(IsInplaceReport), ref isInplaceReport, value); }

        [ValueConverter(typeof(DevExpress.ExpressApp.Utils.TypeToStringConverter)), Size(512), Browsable(false)]
        public Type PredefinedReportType { get => predefinedReportType; set => SetPropertyValue(nameof(PredefinedReportType), ref predefinedReportType, value); }

        [PersistentAlias("[PredefinedReportType] Is Not Null")]
        public bool IsPredefined => PredefinedReportType != null;

        [Browsable(false)]
        public string ParametersObjectTypeName { get => parametersObjectTypeName; set => SetPropertyValue(nameof(ParametersObjectTypeName), ref parametersObjectTypeName, value); }

        public override string ToString() => DisplayName;
    }

    /// <summary>A dashboard layout stored in the database.</summary>
    [DefaultClassOptions]
    [ImageName("BO_Dashboard")]
    public partial class DashboardData : BaseObject, IDashboardData
    {
        string title;
        string content;
        bool synchronizeTitle;

        public DashboardData(Session session) : base(session) { }

        public string Title { get => title; set => SetPropertyValue(nameof(Title), ref title, value); }

        [Size(SizeAttribute.Unlimited), Delayed(true), Browsable(false)]
        public string Content { get => content; set => SetPropertyValue(nameof(Content), ref content, value); }

        public bool SynchronizeTitle { get => synchronizeTitle; set => SetPropertyValue(nameof(SynchronizeTitle), ref synchronizeTitle, value); }

        public override string ToString() => Title;
    }

    /// <summary>A pivot/chart analysis definition.</summary>
    [DefaultClassOptions]
    [ImageName("BO_Analysis")]
    public partial class Analysis : BaseObject
    {
        string name;
        string criteria;
        string objectTypeName;
        string dimensionPropertiesString;
        string chartSettingsContent;
        string pivotGridSettingsContent;

        public Analysis(Session session) : base(session) { }

        public string Name { get => name; set => SetPropertyValue(nameof(Name), ref name, value); }

        [Size(SizeAttribute.Unlimited), CriteriaOptions(nameof(DataType))]
        public string Criteria { get => criteria; set => SetPropertyValue(nameof(Criteria), ref criteria, value); }

        [Browsable(false)]
        public string ObjectTypeName { get => objectTypeName; set => SetPropertyValue(nameof(ObjectTypeName), ref objectTypeName, value); }

        [NonPersistent]
        public Type DataType
        {
            get => string.IsNullOrEmpty(ObjectTypeName) ? null : (Type)new DevExpress.ExpressApp.Utils.TypeToStringConverter().ConvertFromStorageType(ObjectTypeName);
            set => ObjectTypeName = value?.FullName;
        }

        [Size(SizeAttribute.Unlimited), Browsable(false)]
        public string DimensionPropertiesString { get => dimensionPropertiesString; set => SetPropertyValue(nameof(DimensionPropertiesString), ref dimensionPropertiesString, value); }

        [Size(SizeAttribute.Unlimited), Delayed(true), Browsable(false)]
        public string ChartSettingsContent { get => chartSettingsContent; set => SetPropertyValue(nameof(ChartSettingsContent), ref chartSettingsContent, value); }

        [Size(SizeAttribute.Unlimited), Delayed(true), Browsable(false)]
        public string PivotGridSettingsContent { get => pivotGridSettingsContent; set => SetPropertyValue(nameof(PivotGridSettingsContent), ref pivotGridSettingsContent, value); }
    }

    /// <summary>The application-model differences of one user (UserId) or of everybody (UserId empty).</summary>
    public partial class ModelDifference : BaseObject
    {
        string userId;
        string contextId;
        int version;

        public ModelDifference(Session session) : base(session) { }

        [Size(100)]
        public string UserId { get => userId; set => SetPropertyValue(nameof(UserId), ref userId, value); }

        [NonPersistent]
        public string UserName => UserId;

        public string ContextId { get => contextId; set => SetPropertyValue(nameof(ContextId), ref contextId, value); }

        public int Version { get => version; set => SetPropertyValue(nameof(Version), ref version, value); }

        [Association("ModelDifference-Aspects"), Aggregated]
        public XPCollection<ModelDifferenceAspect> Aspects => GetCollection<ModelDifferenceAspect>(nameof(Aspects));
    }

    /// <summary>The model-difference XML of one language aspect ("" = default language).</summary>
    public partial class ModelDifferenceAspect : BaseObject
    {
        string name;
        string xml;
        ModelDifference owner;

        public ModelDifferenceAspect(Session session) : base(session) { }

        public string Name { get => name; set => SetPropertyValue(nameof(Name), ref name, value); }

        [Size(SizeAttribute.Unlimited)]
        public string Xml { get => xml; set => SetPropertyValue(nameof(Xml), ref xml, value); }

        [Association("ModelDifference-Aspects")]
        public ModelDifference Owner { get => owner; set => SetPropertyValue(nameof(Owner), ref owner, value); }

        [NonPersistent]
        public string DisplayName => string.IsNullOrEmpty(Name) ? "(Default language)" : Name;
    }
}

namespace DevExpress.Persistent.BaseImpl.Xpo
{
    /// <summary>
    /// The product imports this namespace in a few business-class files but uses no type from it;
    /// this holder only makes the namespace exist in the stand-in assembly.
    /// </summary>
    public static partial class XpoBusinessClassLibrary
    {
        /// <summary>The namespace of the XPO business classes (BaseObject, FileData, ...).</summary>
        public const string BusinessClassesNamespace = "DevExpress.Persistent.BaseImpl";
    }
}
