// Stand-in for DevExpress XAF WinForms templates and docking (DevExpress.ExpressApp.Win): the main form's dock manager and the nested frame template;
// the detail view's property editors made from the model (DevExpress.ExpressApp.DetailView) and the dashboard viewer item of the Dashboards
// Win module with the viewer's double-click (DevExpress.ExpressApp.Dashboards.Win, DevExpress.DashboardWin).
using System.Collections.Generic;
using System.Windows.Forms;
using DevExpress.ExpressApp.Templates;
using DevExpress.ExpressApp.Win.Templates;
using DevExpress.ExpressApp.Win.Templates.Bars;
using DevExpress.XtraBars.Docking;

namespace DevExpress.ExpressApp.Win
{
    /// <summary>A window form owns a dock manager; its panels dock on the form.</summary>
    public partial class XafWindowForm : IDockManagerHolder
    {
        private DockManager dockManager;
        public DockManager DockManager => dockManager ??= new DockManager { Form = this };
    }

    public partial class WinApplication
    {
        /// <summary>The template of a nested frame (for example one shown in a dock panel); windows get their forms from the strategy.</summary>
        public override IFrameTemplate CreateTemplate(TemplateContext context)
            => context == TemplateContext.NestedFrame ? new NestedFrameTemplateV2() : base.CreateTemplate(context);
    }
}

namespace DevExpress.ExpressApp.Win.Templates.Bars
{
    /// <summary>Shows the frame's view control below its tool bar.</summary>
    public partial class NestedFrameTemplateV2 : IFrameTemplate, IViewHolder
    {
        public NestedFrameTemplateV2() { ToolBar = new DevExpress.XtraBars.Bar(); }
        public View View { get; private set; }
        ICollection<IActionContainer> IFrameTemplate.GetContainers() => new List<IActionContainer>();
        IActionContainer IFrameTemplate.DefaultContainer => null;
        public void SetView(View view)
        {
            Controls.Clear();
            View = view;
            if (view == null) return;
            view.CreateControls();
            if (view.Control is Control control)
            {
                control.Dock = DockStyle.Fill;
                Controls.Add(control);
            }
        }
    }
}

namespace DevExpress.ExpressApp
{
    using System;
    using System.Linq;
    using DevExpress.ExpressApp.Editors;
    using DevExpress.ExpressApp.Model;

    public partial class DetailView
    {
        /// <summary>With its controls the view gets its property editors: one per model item, of the editor type the
        /// model names (the member's [EditorAlias] or the default editor), set up and showing the current object.</summary>
        protected override object CreateControlsCore()
        {
            foreach (var item in Model?.Items?.OfType<IModelPropertyEditor>().ToList() ?? new System.Collections.Generic.List<IModelPropertyEditor>())
            {
                var type = item.PropertyEditorType;
                var ctor = type == null || type.IsAbstract || !typeof(PropertyEditor).IsAssignableFrom(type) ? null : type.GetConstructor(new[] { typeof(Type), typeof(IModelMemberViewItem) });
                if (ctor == null || FindItem(item.Id) != null) continue;
                var editor = (PropertyEditor)ctor.Invoke(new object[] { ObjectTypeInfo?.Type, item });
                editor.SetView(this);
                (editor as IComplexViewItem)?.Setup(ObjectSpace, Application);
                AddItem(editor);
                editor.CurrentObject = CurrentObject;
                editor.CreateControl();
            }
            // The other items (e.g. a dashboard viewer) get their controls too.
            foreach (var item in Items.ToList()) item.CreateControl();
            CurrentObjectChanged -= SetItemsCurrentObject;
            CurrentObjectChanged += SetItemsCurrentObject;
            return DevExpress.ExpressApp.Win.Layout.XafLayoutControl.Create(this, base.CreateControlsCore());
        }

        private void SetItemsCurrentObject(object sender, EventArgs e)
        {
            foreach (var item in Items) item.CurrentObject = CurrentObject;
        }
    }
}

namespace DevExpress.ExpressApp.Dashboards.Win
{
    public sealed partial class DashboardsWindowsFormsModule
    {
        /// <summary>The detail views of dashboards get the module's viewer item ("DashboardViewer").</summary>
        public override void Setup(XafApplication application)
        {
            base.Setup(application);
            application.DetailViewCreated += (s, e) =>
            {
                if (e.View.ObjectTypeInfo?.Type is System.Type type && typeof(DevExpress.Persistent.Base.IDashboardData).IsAssignableFrom(type) && e.View.FindItem("DashboardViewer") == null)
                {
                    var item = new WinDashboardViewerViewItem(type, "DashboardViewer");
                    item.SetView(e.View);
                    e.View.AddItem(item);
                }
            };
        }
    }
}

namespace DevExpress.DashboardWin
{
    public partial class DashboardViewer
    {
        /// <summary>What a double-click on a dashboard item raises.</summary>
        public void OnDashboardItemDoubleClick(DashboardItemMouseActionEventArgs e) => DashboardItemDoubleClick?.Invoke(this, e);
    }
}
