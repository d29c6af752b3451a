// Stand-in for the XAF WinForms window templates (DevExpress.ExpressApp.Win.Templates): the form of a window holds the
// dock manager its views' controllers add their dock panels to; a nested frame's template is a plain panel that shows
// the frame's view.
using System.Collections.Generic;
using System.Windows.Forms;
using DevExpress.ExpressApp.Templates;
using DevExpress.ExpressApp.Win.Templates;
using DevExpress.XtraBars.Docking;

namespace DevExpress.ExpressApp.Win
{
    public partial class XafWindowForm : IDockManagerHolder
    {
        private DockManager dockManager;

        public DockManager DockManager => dockManager ??= new DockManager { Form = this };
    }

    /// <summary>The template of a nested frame (Frame.CreateTemplate): the view's control fills the panel.</summary>
    public partial class NestedFrameTemplate : Panel, IFrameTemplate, IViewHolder, ISupportActionsToolbarVisibility
    {
        public View View { get; private set; }

        public IActionContainer DefaultContainer => null;

        public ICollection<IActionContainer> GetContainers() => new List<IActionContainer>();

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

        public void SetVisible(bool isVisible) { }
    }
}
