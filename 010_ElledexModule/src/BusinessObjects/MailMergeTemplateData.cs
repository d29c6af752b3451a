/*
 * Declares a persistent mail merge template type that adds nothing to RichTextMailMergeData except
 * view settings. With ParentTable mapping, its rows share the base class table. Its list view
 * shows a find panel and an auto-filter row, but no detail pane and no new-item row.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;

#pragma warning disable CA1416 // This call site is reachable on all platforms. 'ListViewAutoFilterRowAttribute' is unsupported on: 'android', 'browser', 'ios', 'maccatalyst', 'tvos'
namespace Elledex.Module.BusinessObjects
{
    [DefaultListViewOptions(MasterDetailMode.ListViewOnly, false, NewItemRowPosition.None)]
    [ListViewFindPanel(true)]
    [ListViewAutoFilterRow(true)]
    [XafDisplayName("Seriendruck Vorlage")]
    [ImageName("BO_Document")]
    [MapInheritance(MapInheritanceType.ParentTable)]
    public class MailMergeTemplateData : RichTextMailMergeData
    {
        public MailMergeTemplateData(Session session) : base(session) { }
    }
}
#pragma warning restore CA1416 // 'ListViewAutoFilterRowAttribute' is unsupported on: 'android', 'browser', 'ios', 'maccatalyst', 'tvos'
