/*
 * Once a list view's controls exist, this queues a call that scrolls its grid so the first visible
 * column is in view. It does this on the currently active form and again, once, when the main
 * window is next activated. BeginInvoke defers each call until pending window messages are
 * handled, so the grid can finish building its layout first. Exceptions in either step are handed
 * to Save rather than thrown.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Templates;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using Elledex.Extensions;

namespace Elledex.Module.Win
{
    public class ListViewFocusFirstVisibleColumnControllerWin : ViewController<ListView>
    {
        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();
            try
            {
                var activeForm = System.Windows.Forms.Form.ActiveForm;
                // BeginInvoke needs a window handle, and without this check it would throw.
                if (activeForm is not null && activeForm.IsHandleCreated)
                {
                    activeForm.BeginInvoke(new System.Windows.Forms.MethodInvoker(() => { SetFocus(); }));
				}
                var mainForm = Application.GetMainWindow()?.Form;
                if (mainForm is not null)
                {
                    mainForm.Activated += OnMainFormActivated;
				}
			}
            catch (System.Exception ex)
            {
				ex.Save();
			}
        }

        private void OnMainFormActivated(object sender, EventArgs e)
        {
            if (sender is System.Windows.Forms.Form form && form.IsHandleCreated)
            {
                // Unsubscribing before queuing makes the handler run at most once per
                // subscription.
                form.Activated -= OnMainFormActivated;
                form.BeginInvoke(new System.Windows.Forms.MethodInvoker(() => { SetFocus(); }));
            }
        }

        private void SetFocus()
        {
			try
			{
                if(View.IsNotNull() && View.Editor is GridListEditor gridListEditor && gridListEditor.GridView is GridView gridView)
                {
                    // With no visible columns, FirstOrDefault returns null and the pattern fails,
                    // so nothing happens.
                    if(gridView.VisibleColumns.FirstOrDefault() is GridColumn gridColumn)
                    {
                        gridView.MakeColumnVisible(gridColumn);
                    }
                }
			}
			catch (System.Exception ex)
			{
				ex.Save();
			}
        }

	}
}
