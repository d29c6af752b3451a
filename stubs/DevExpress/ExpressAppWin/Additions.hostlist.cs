// Stand-in additions for the XAF WinForms application (DevExpress.ExpressApp.Win): its list views default to the grid list editor.
using System;
using DevExpress.ExpressApp.Win.Editors;

namespace DevExpress.ExpressApp.Win
{
    public partial class WinApplication
    {
        protected override Type DefaultListEditorType => typeof(GridListEditor);
    }
}
