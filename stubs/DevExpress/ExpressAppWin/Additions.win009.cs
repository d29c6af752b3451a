// Stand-in for DevExpress XAF WinForms templates and docking (DevExpress.ExpressApp.Win): the main form's dock manager and the nested frame template.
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

namespace DevExpress.ExpressApp
{
    public partial class XafApplication
    {
        public virtual IFrameTemplate CreateTemplate(TemplateContext context) => null;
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
