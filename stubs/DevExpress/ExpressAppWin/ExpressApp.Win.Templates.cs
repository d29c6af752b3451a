// Stand-in for the DevExpress XAF WinForms templates (DevExpress.ExpressApp.Win.Templates and sub-namespaces): only the members Elledex calls.
using System;
using System.Windows.Forms;

namespace DevExpress.ExpressApp.Win.Templates
{
    /// <summary>How MDI child views are shown.</summary>
    public enum MdiMode
    {
        Standard,
        Tabbed,
    }

    /// <summary>A form that owns a dock manager.</summary>
    public partial interface IDockManagerHolder
    {
        DevExpress.XtraBars.Docking.DockManager DockManager { get; }
    }

    /// <summary>A form that hosts views as documents.</summary>
    public partial interface IDocumentsHostWindow
    {
        DevExpress.XtraBars.Docking2010.DocumentManager DocumentManager { get; }
    }
}

namespace DevExpress.ExpressApp.Win.Templates.Ribbon
{
    /// <summary>The ribbon form that shows a detail view.</summary>
    public partial class DetailRibbonFormV2 : DevExpress.XtraBars.Ribbon.RibbonForm
    {
    }
}

namespace DevExpress.ExpressApp.Win.Templates.Bars
{
    /// <summary>The template of a nested frame: a tool bar above the view.</summary>
    public partial class NestedFrameTemplateV2 : UserControl
    {
        /// <summary>The bar that shows the frame's actions.</summary>
        public DevExpress.XtraBars.Bar ToolBar { get; set; }
    }
}

namespace DevExpress.ExpressApp.Win.Templates.Navigation
{
    /// <summary>The accordion that shows the navigation items.</summary>
    public partial class XafAccordionControl : Control
    {
    }
}

namespace DevExpress.ExpressApp.Win.Templates.ActionContainers
{
    /// <summary>A container that shows actions as buttons.</summary>
    public partial class ButtonsContainer : UserControl
    {
    }
}
