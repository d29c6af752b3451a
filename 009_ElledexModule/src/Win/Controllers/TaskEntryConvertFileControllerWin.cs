/*
 * Provides one drop-down action on selected task entries. It either converts files to PDF or
 * merges them into a single PDF or a single ZIP archive. The Execute handler picks the routine by
 * comparing the chosen item by reference, and the lifecycle overrides only call the base.
 */
using System.Data.SqlTypes;
using DevExpress.Compression;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using DevExpress.Xpo;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Win.Controllers.BaseControllers;
using Elledex.Module.Win.Extensions;

namespace Elledex.Module.Win.Controllers
{
    public partial class TaskEntryConvertFileControllerWin : NestedTaskEntryFileControllerBaseWin
    {
        private SingleChoiceAction ConvertParent;
        private ChoiceActionItem ConvertToPdf;
        private ChoiceActionItem MergeToPdf;
        private ChoiceActionItem MergeToZipFile;
        public TaskEntryConvertFileControllerWin()
        {
            // RequireMultipleObjects keeps the action available while one or more entries are
            // selected. ItemIsOperation makes each item trigger Execute directly.
            ConvertParent = new SingleChoiceAction(this, this.GetActionID(nameof(ConvertParent)), PredefinedCategory.Edit)
            {
                Caption = "Datei(en) konvertieren",
                ImageName = "documentpdf",
                SelectionDependencyType = SelectionDependencyType.RequireMultipleObjects,
                ItemType = SingleChoiceActionItemType.ItemIsOperation
            };
            ConvertParent.Execute += ConvertParent_Execute;
            // Each item gets only a caption and an image, with no Data, so the identity of these
            // instances is what selects the routine.
            ConvertToPdf = new ChoiceActionItem("In PDF umwandeln", null) { ImageName = "documentpdf" };
            MergeToPdf = new ChoiceActionItem("In PDF zusammenführen", null) { ImageName = "ExporttoPDF" };
            MergeToZipFile = new ChoiceActionItem("In Zip zusammenführen", null) { ImageName = "ZipFile" };
            ConvertParent.Items.Add(ConvertToPdf);
            ConvertParent.Items.Add(MergeToPdf);
            ConvertParent.Items.Add(MergeToZipFile);
        }

        /// <summary>
        /// The merge items are matched first. ConvertToPdf and any unmatched item fall through to
        /// ConvertToPDF_Execute, so single conversion is the default.
        /// </summary>
        private void ConvertParent_Execute(object sender, SingleChoiceActionExecuteEventArgs e)
        {
            if (e.SelectedChoiceActionItem == MergeToPdf)
            {
                MergeToPDF_Execute(sender, e);
            }
            else if (e.SelectedChoiceActionItem == MergeToZipFile)
            {
                MergeToZIP_Execute(sender, e);
            }
            else
            {
                ConvertToPDF_Execute(sender, e);
            }
        }
        protected override void OnActivated()
        {
            base.OnActivated();
        }
        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();
        }
        protected override void OnDeactivated()
        {
            base.OnDeactivated();
        }

    }
}
