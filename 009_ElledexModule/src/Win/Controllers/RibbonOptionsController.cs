/*
 * Lets the user switch the main window's ribbon between classic and simplified command layouts and
 * keeps the choice in the user settings. The constructor builds a single-choice action whose items
 * carry the CommandLayout as data. Executing it applies the layout and stores it. On activation,
 * once the frame has a template, the stored layout is applied and the matching item is selected
 * and marked with a check image.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.XtraBars.Ribbon;
using Elledex.Module.Model;
using Elledex.Module.Win.Controllers.BaseControllers;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Elledex.Module.Win.Controllers
{
    public class RibbonOptionsController : MainWinWindowController
    {
        private SingleChoiceAction RibbonLayoutAction;

        public RibbonOptionsController()
        {
            RibbonLayoutAction = new SingleChoiceAction(this, nameof(RibbonLayoutAction), DevExpress.Persistent.Base.PredefinedCategory.ViewDataAccess)
            {
                Caption = "Ribbon Layout",
                ImageName = "RibbonOptions",
                ItemType = SingleChoiceActionItemType.ItemIsMode,
                ShowItemsOnClick = true,
                ToolTip = "Wählen Sie einen Ribbon-Stil aus"
            };

            RibbonLayoutAction.Items.Add(new ChoiceActionItem("Klassisch", CommandLayout.Classic));
            RibbonLayoutAction.Items.Add(new ChoiceActionItem("Vereinfacht", CommandLayout.Simplified));

            RibbonLayoutAction.Execute += RibbonLayoutAction_Execute;
        }

        private void RibbonLayoutAction_Execute(object sender, SingleChoiceActionExecuteEventArgs e)
        {
            // Clears the check image from every item first, so only the chosen one ends up marked.
            RibbonLayoutAction.Items.ForEach(item => item.ImageName = null);
            if (e.SelectedChoiceActionItem?.Data is CommandLayout newLayout)
            {
                if (Frame.Template is RibbonForm form)
                form.Ribbon.CommandLayout = newLayout;
                e.SelectedChoiceActionItem.ImageName = "Check";
                // Stored as the enum's integer value, which OnActivated maps back: 0 is Classic
                // and 1 is Simplified.
                Application.GetUserSettings().Common.RibbonCommandLayout = (int)newLayout;
            }
        }

        protected override async void OnActivated()
        {
            base.OnActivated();
            if (Frame != null)
            {
                // Polls every 100 ms on a thread-pool thread until the frame has a template, so
                // the UI thread is not blocked while waiting.
                await Task.Run(() =>
                {
                    while (Frame.Template.IsNull())
                    {
                        Thread.Sleep(100);
                    }
                });

                if (Frame?.Template is RibbonForm form)
                {
                    // Any stored value other than 0 or 1, e.g. 5, falls back to Simplified.
                    form.Ribbon.CommandLayout = Application.GetUserSettings().Common.RibbonCommandLayout switch
                    {
                        0 => CommandLayout.Classic,
                        1 => CommandLayout.Simplified,
                        _ => CommandLayout.Simplified
                    }; ;
                }

                var currentLayout = (Frame?.Template as RibbonForm)?.Ribbon.CommandLayout;

                var defaultChoice = RibbonLayoutAction
                    ?.Items
                    .FirstOrDefault(item => item.Data is CommandLayout layout && layout == currentLayout);
                if (defaultChoice != null)
                {
                    RibbonLayoutAction.SelectedItem = defaultChoice;
                    defaultChoice.ImageName = "Check";
                }
            }
        }
    }
}
