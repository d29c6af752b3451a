// Stand-in for DevExpress XAF WinForms file attachments and office additions (DevExpress.ExpressApp.FileAttachments.Win, DevExpress.ExpressApp.Office.Win): only the members Elledex calls.
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;

namespace DevExpress.ExpressApp.FileAttachments.Win
{
    public partial class FileAttachmentListViewController
    {
        public FileAttachmentListViewController()
        {
            AddFromFileAction = new SimpleAction(this, "AddFromFile", PredefinedCategory.Edit) { Caption = "Add From File...", ImageName = "Action_Open" };
        }

        /// <summary>Lets the user pick files that become attachment objects of the list.</summary>
        public SimpleAction AddFromFileAction { get; }
    }
}

namespace DevExpress.ExpressApp.Office.Win
{
    /// <summary>The control of a rich text property editor: a panel hosting the rich edit control.</summary>
    public partial class RichEditorContainer : System.Windows.Forms.UserControl
    {
        public RichEditorContainer(DevExpress.XtraRichEdit.RichEditControl richEditControl)
        {
            Control = richEditControl;
            if (richEditControl != null)
            {
                richEditControl.Dock = System.Windows.Forms.DockStyle.Fill;
                Controls.Add(richEditControl);
            }
        }

        /// <summary>The hosted rich edit control.</summary>
        public DevExpress.XtraRichEdit.RichEditControl Control { get; }
    }
}

namespace DevExpress.ExpressApp.Office.Win
{
    /// <summary>Model of a list column that shows rich text: the row height it uses in grids.</summary>
    public partial interface IModelRichTextColumn : DevExpress.ExpressApp.Model.IModelColumn
    {
        /// <summary>Row height of the column in pixels; -1 lets the row grow with its content, 0 uses the default height.</summary>
        int CustomHeight { get; set; }
    }
}
