/*
 * Double-clicking a category-to-contact link opens the linked contact's detail view in the current
 * window, not the link itself.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.SystemModule;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Controllers
{
    public class CategoryToContactLinkDoubleClickController : DoubleClickController<CategoryToContactLink>
    {
        protected override void CustomProcessSelectedItem(object? sender, CustomProcessListViewSelectedItemEventArgs e)
        {
            // The contact is loaded into a new object space, which the new detail view then uses.
            var os = Application.CreateObjectSpace<CategoryToContactLink>();

            var c = os.GetObject(CurrentObject?.Contact);

            // Without a contact, Handled stays false and the default double-click processing runs.
            if (c.IsNull())
            {
                return;
            }

            e.InnerArgs.ShowViewParameters.TargetWindow = TargetWindow.Current;
            e.InnerArgs.ShowViewParameters.CreatedView = Application.CreateDetailView(os, c);
            // Handled is set only after a contact view was prepared.
            e.Handled = true;
        }
    }
}
