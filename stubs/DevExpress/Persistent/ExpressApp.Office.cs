// Stand-in for the platform-independent part of the XAF office module (DevExpress.ExpressApp.Office) and its mail-merge data classes: only the members Elledex uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.API.Native;

namespace DevExpress.Persistent.Base
{
    /// <summary>A stored mail-merge template for objects of DataType.</summary>
    public partial interface IRichTextMailMergeData
    {
        string Name { get; set; }
        Type DataType { get; set; }
        byte[] Template { get; set; }
    }
}

namespace DevExpress.Persistent.BaseImpl
{
    /// <summary>A mail-merge template (rich text document) stored in the database.</summary>
    [ImageName("BO_Document")]
    public partial class RichTextMailMergeData : BaseObject, IRichTextMailMergeData
    {
        string name;
        string dataTypeName;
        byte[] template;

        public RichTextMailMergeData(DevExpress.Xpo.Session session) : base(session) { }

        public string Name { get => name; set => SetPropertyValue(nameof(Name), ref name, value); }

        [System.ComponentModel.Browsable(false)]
        public string DataTypeName { get => dataTypeName; set => SetPropertyValue(nameof(DataTypeName), ref dataTypeName, value); }

        [DevExpress.Xpo.NonPersistent]
        public Type DataType
        {
            get => string.IsNullOrEmpty(DataTypeName) ? null : (Type)new DevExpress.ExpressApp.Utils.TypeToStringConverter().ConvertFromStorageType(DataTypeName);
            set => DataTypeName = value?.FullName;
        }

        [DevExpress.Xpo.Size(DevExpress.Xpo.SizeAttribute.Unlimited), DevExpress.Xpo.Delayed(true)]
        public byte[] Template { get => template; set => SetPropertyValue(nameof(Template), ref template, value); }

        public override string ToString() => Name;
    }
}

namespace DevExpress.ExpressApp.Office
{
    /// <summary>The office module (rich text and spreadsheet editors, mail merge).</summary>
    public sealed partial class OfficeModule : ModuleBase
    {
        public OfficeModule()
        {
            AdditionalExportedTypes.Add(typeof(RichTextMailMergeData));
        }

        public Type RichTextMailMergeDataType { get; set; } = typeof(RichTextMailMergeData);
    }

    /// <summary>A mail-merge template as listed for a data type (key of a Show in Document item).</summary>
    public partial class MailMergeDataInfo
    {
        public MailMergeDataInfo(object objectId, string displayName, Type dataType)
        {
            ObjectId = objectId;
            DisplayName = displayName;
            DataType = dataType;
        }

        public object ObjectId { get; }
        public string DisplayName { get; }
        public Type DataType { get; }
        public override string ToString() => DisplayName;
    }

    /// <summary>Cache of the mail-merge templates per data type.</summary>
    public static partial class InplaceDocumentCache
    {
        static readonly object sync = new object();
        static List<MailMergeDataInfo> cache;

        public static void ClearCache()
        {
            lock (sync) cache = null;
        }

        /// <summary>Loads all templates of mailMergeDataType once (through a new object space).</summary>
        public static void EnsureCache(Type mailMergeDataType, Func<IObjectSpace> createObjectSpace)
        {
            lock (sync)
            {
                if (cache != null || mailMergeDataType == null || createObjectSpace == null) return;
                var list = new List<MailMergeDataInfo>();
                using (var os = createObjectSpace())
                {
                    if (os != null)
                    {
                        foreach (var o in os.GetObjects(mailMergeDataType))
                        {
                            if (o is RichTextMailMergeData d) list.Add(new MailMergeDataInfo(d.Oid, d.Name, d.DataType));
                            else if (o is IRichTextMailMergeData m) list.Add(new MailMergeDataInfo(o.GetType().GetProperty("Oid")?.GetValue(o), m.Name, m.DataType));
                        }
                    }
                }
                cache = list;
            }
        }

        public static IEnumerable<MailMergeDataInfo> GetData(Type dataType)
        {
            lock (sync)
            {
                if (cache == null) return Enumerable.Empty<MailMergeDataInfo>();
                return cache.Where(x => x.DataType != null && dataType != null && x.DataType.IsAssignableFrom(dataType)).ToList();
            }
        }
    }

    /// <summary>Base of the "Show in Document" (mail merge) controllers: lists the templates of the view's type and merges the objects into one.</summary>
    public abstract partial class RichTextShowInDocumentControllerBase : ViewController
    {
        protected SingleChoiceAction showInDocumentAction;
        protected Type mailMergeDataType;

        protected RichTextShowInDocumentControllerBase()
        {
            showInDocumentAction = new SingleChoiceAction(this, "ShowInDocument", PredefinedCategory.Edit);
            showInDocumentAction.Caption = "Show in Document";
            showInDocumentAction.Execute += ShowInDocumentAction_Execute;
        }

        public SingleChoiceAction ShowInDocumentAction => showInDocumentAction;

        void ShowInDocumentAction_Execute(object sender, SingleChoiceActionExecuteEventArgs e)
        {
            ShowInDocument(e.SelectedObjects, e.SelectedChoiceActionItem?.Data);
        }

        protected override void OnActivated()
        {
            base.OnActivated();
            mailMergeDataType = GetMailMergeDataType();
            if (mailMergeDataType != null && Application != null)
                InplaceDocumentCache.EnsureCache(mailMergeDataType, () => Application.CreateObjectSpace(mailMergeDataType));
            showInDocumentAction.Items.Clear();
            foreach (var item in CreateActionItems()) showInDocumentAction.Items.Add(item);
        }

        protected virtual Type GetMailMergeDataType() => typeof(RichTextMailMergeData);

        protected virtual List<ChoiceActionItem> CreateActionItems()
        {
            var type = (View as ObjectView)?.ObjectTypeInfo?.Type;
            return InplaceDocumentCache.GetData(type).Select(info => new ChoiceActionItem(info.DisplayName, info)).ToList();
        }

        protected virtual IList CreateDataSource(IList realObjects, IObjectSpace objectSpace) => realObjects;

        protected virtual RichEditDocumentServer CreateDocumentServer(IList dataSource, byte[] value)
        {
            var server = new RichEditDocumentServer();
            if (value != null && value.Length > 0) server.LoadDocumentTemplate(value);
            server.Options.MailMerge.DataSource = dataSource;
            return server;
        }

        /// <summary>Merges the objects into the template given by key (a MailMergeDataInfo) and shows the result.</summary>
        protected virtual void ShowInDocument(IList objects, object key)
        {
            if (key is not MailMergeDataInfo info || mailMergeDataType == null || Application == null) return;
            using (var os = Application.CreateObjectSpace(mailMergeDataType))
            {
                var data = os.GetObjects(mailMergeDataType).OfType<IRichTextMailMergeData>().FirstOrDefault(d => Equals(d.GetType().GetProperty("Oid")?.GetValue(d), info.ObjectId));
                if (data == null) return;
                var dataSource = CreateDataSource(objects, View?.ObjectSpace);
                using (var server = CreateDocumentServer(dataSource, data.Template))
                {
                    RegisterImageStreamProvider(dataSource, server);
                    var stream = new MemoryStream();
                    server.MailMerge(CreateMailMergeOptions(server), stream, DocumentFormat.OpenXml);
                    stream.Position = 0;
                    ShowMergedDocument(stream);
                }
            }
        }

        /// <summary>Lets merge fields load images of the merged objects.</summary>
        protected void RegisterImageStreamProvider(IList realObjects, RichEditDocumentServer documentServer)
        {
            // Left out by the stand-in: register an IUriStreamProvider that serves image properties of realObjects.
        }

        protected MailMergeOptions CreateMailMergeOptions(RichEditDocumentServer documentServer)
        {
            return documentServer.CreateMailMergeOptions();
        }

        protected abstract void ShowMergedDocument(MemoryStream stream);
    }
}
