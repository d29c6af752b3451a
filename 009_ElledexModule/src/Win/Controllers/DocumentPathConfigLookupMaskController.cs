/*
 * Applies only to DocumentPathConfig_LookupListView. When PathDisclosure.CanSeePaths denies the
 * current application, activation turns off the full-text filter action. Once the grid controls
 * exist, a CustomColumnDisplayText handler replaces the RootPath cell text with the output of
 * MaskRootPath. The stored values are not changed. The gridView field tracks the single grid that
 * is subscribed, so that repeated control creation and deactivation can unhook it.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Services;

namespace Elledex.Module.Win.Controllers
{
    // Masks RootPath in the DocumentPathConfig lookup list for users who may not see paths.
    public class DocumentPathConfigLookupMaskController : ViewController<ListView>
    {
        private GridView gridView;

        public DocumentPathConfigLookupMaskController()
        {
            TargetViewId = "DocumentPathConfig_LookupListView";
        }

        protected override void OnActivated()
        {
            base.OnActivated();
            // Users allowed to see paths keep the filter action and get no masking.
            if (PathDisclosure.CanSeePaths(Application))
                return;

            //FullTextFilterAction searches all loaded rows incl. RootPath, so a
            //visible match would disclose a masked path via filtering alone.
            Frame.GetController<DevExpress.ExpressApp.SystemModule.FilterController>()
                ?.FullTextFilterAction.Active.SetItemValue(nameof(DocumentPathConfigLookupMaskController), false);
        }

        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();

            // Any handler on a previous grid is removed first, so a recreated grid never leaves a
            // stale subscription behind.
            Unsubscribe();

            //Mask RootPath at display time.
            if (!PathDisclosure.CanSeePaths(Application)
                && View.Editor is GridListEditor gridListEditor
                && gridListEditor.GridView is { } gv)
            {
                gridView = gv;
                gridView.CustomColumnDisplayText += GridView_CustomColumnDisplayText;
            }
        }

        protected override void OnDeactivated()
        {
            Unsubscribe();
            base.OnDeactivated();
        }

        private void Unsubscribe()
        {
            if (gridView is null)
                return;
            gridView.CustomColumnDisplayText -= GridView_CustomColumnDisplayText;
            gridView = null;
        }

        private static void GridView_CustomColumnDisplayText(object sender, CustomColumnDisplayTextEventArgs e)
        {
            // Only string values of the RootPath column are rewritten; other columns and
            // non-string values display as usual.
            if (e.Column?.FieldName == nameof(DocumentPathConfig.RootPath) && e.Value is string path)
                e.DisplayText = PathDisclosure.MaskRootPath(path, false);
        }
    }
}
