// Stand-in for DevExpress XAF WinForms templates (DevExpress.ExpressApp.Win): the window's form is the frame's template.
using System.Collections.Generic;
using DevExpress.ExpressApp.Templates;

namespace DevExpress.ExpressApp.Win
{
    /// <summary>The form of a window is its frame's template (Frame.Template), as controllers that set the form's title expect.</summary>
    public partial class XafWindowForm : IFrameTemplate
    {
        ICollection<IActionContainer> IFrameTemplate.GetContainers() => new List<IActionContainer>();
        // The form builds its tool strip from the frame's actions itself, so it has no action containers.
        IActionContainer IFrameTemplate.DefaultContainer => null;
        // The form shows the window's view itself (on the window's ViewChanged and when it is created).
        void IFrameTemplate.SetView(View view) { }
    }
}
