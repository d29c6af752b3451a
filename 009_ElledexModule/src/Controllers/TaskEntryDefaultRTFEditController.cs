/*
 * For task entry list views, hooks the frame's RichTextServiceController to learn each rich edit
 * control it customizes. Whenever such a control loads a document, the document's default font
 * name and size are reset to the RichEditControlCompatibility defaults. The subscriptions are
 * removed again on deactivation.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Office;
using DevExpress.ExpressApp.Office.Win;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.Xpo;
using DevExpress.XtraEditors;
using DevExpress.XtraRichEdit;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers;
using Elledex.Module.Controllers.BaseControllers;
using System;

namespace Elledex.Module.Controllers
{
    public class TaskEntryDefaultRTFEditController : BusinessObjectListViewController<TaskEntry>
    {
        private RichTextServiceController? controller;
        private RichEditControl? richEditControl;

        public TaskEntryDefaultRTFEditController() : base()
        {
        }

        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();
        }
        protected override void OnActivated()
        {
            base.OnActivated();
            // If the frame has no RichTextServiceController, nothing is hooked and deactivation
            // has nothing to remove.
            controller = Frame.GetController<RichTextServiceController>();
            if (controller != null)
            {
                controller.CustomizeRichEditControl += Controller_CustomizeRichEditControl;
            }
        }

        private void Controller_CustomizeRichEditControl(object? sender, CustomizeRichEditEventArgs e)
        {
            // The field holds the most recently customized control, and that control is the one
            // OnDeactivated unhooks.
            richEditControl = e.RichEditControl;

            if (richEditControl != null)
            {
                // The font is set after each load, because loading a document brings in that
                // document's own default character properties.
                richEditControl.DocumentLoaded += RichEditControl_DocumentLoaded;
            }
        }

        protected override void OnDeactivated()
        {
            if (controller != null)
            {
                controller.CustomizeRichEditControl -= Controller_CustomizeRichEditControl;
            }
            if (richEditControl != null)
            {
                richEditControl.DocumentLoaded -= RichEditControl_DocumentLoaded;
            }
            base.OnDeactivated();
        }

        private void RichEditControl_DocumentLoaded(object? sender, EventArgs e)
        {
            // The sender is cast directly, so this handler expects to be raised only by a
            // RichEditControl.
            RichEditControl re = (RichEditControl)sender;

            if (re != null)
            {
                 re.Document.DefaultCharacterProperties.FontName = RichEditControlCompatibility.DefaultFontName;
                 re.Document.DefaultCharacterProperties.FontSize = RichEditControlCompatibility.DefaultFontSize;
            }
        }
    }
}
