// Stand-in for DevExpress XAF WinForms file attachments additions (DevExpress.ExpressApp.FileAttachments.Win): only the members Elledex calls.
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
