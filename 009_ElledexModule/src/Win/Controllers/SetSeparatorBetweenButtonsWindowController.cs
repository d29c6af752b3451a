/*
 * Draws separators in a window's bar manager in front of specific buttons, picked by their German
 * captions, each time the frame's template changes.
 */
using System;
using DevExpress.ExpressApp.Win.Controls;
using DevExpress.XtraBars;
using DevExpress.ExpressApp;
using Elledex.Extensions;

namespace Elledex.Module.Win.Controllers
{

    public class SetSeparatorBetweenButtonsWindowController : Controller
    {
        protected override void OnActivated()
        {
            base.OnActivated();
            Frame.TemplateChanged += Frame_TemplateChanged;
        }
        protected override void OnDeactivated()
        {
            Frame.TemplateChanged -= Frame_TemplateChanged;
            base.OnDeactivated();
        }
        private void Frame_TemplateChanged(object sender, EventArgs e)
        {
            // Only templates that implement IBarManagerHolder are touched; any other template is
            // ignored.
            if (Frame.Template is IBarManagerHolder)
            {
                foreach (var item in ((IBarManagerHolder)Frame.Template).BarManager.Items)
                {
                    if (item is BarButtonItem)
                    {
                        BarButtonItem buttonItem = (BarButtonItem)item;
                        if (buttonItem.Caption.EqualsAny("E-Mail", "Entwurfs-E-Mail erstellen", "Timer", "Dokument", "Neuer Eintrag", "Kontakte importieren", "Persönliche Ansichten"))
                        {
                            // BeginGroup on the button's first link starts a new group, which
                            // draws a separator before it; a button whose caption is not among the
                            // listed texts keeps no separator.
                            buttonItem.Links[0].BeginGroup = true;
                        }
                    }
                }
            }
        }
    }
}
