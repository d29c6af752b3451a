/*
 * Shows a finished mail merge in a maximized rich-text ribbon form, with a fluent splash screen
 * while the merge runs. The base class calls these overrides, and the RichTextServiceController
 * fetched on activation is shared by them: it creates the preview form and sets up its editor. The
 * merge data type comes from the loaded OfficeWindowsFormsModule, while the grid filter and
 * sorting are read from the active list editor and handed back to the base class.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Office.Win;
using DevExpress.ExpressApp.Win.SystemModule;
using DevExpress.Utils;
using DevExpress.Xpo;
using DevExpress.XtraSplashScreen;
using Elledex.Extensions;
using Elledex.Module.Controllers.BaseControllers;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using static DevExpress.ExpressApp.Utils.CaptionHelper;
using ListEditor = DevExpress.ExpressApp.Editors.ListEditor;

namespace Elledex.Module.Win.Controllers
{
    public class ShowMailMergeInDocumentController : RichTextShowMailMergeInDocumentControllerBase
    {
        /// <summary>
        /// Set in OnActivated; it is null when the frame has no such controller, and
        /// CreateRibbonForm then fails its guard.
        /// </summary>
        RichTextServiceController serviceController;

        /// <summary>
        /// The stream holds OpenXML bytes, and ToArray copies the whole buffer whatever the stream
        /// position. The splash screen is closed just before the modal dialog opens, and the form
        /// is disposed only after ShowDialog returns.
        /// </summary>
        protected override void ShowMergedDocument(MemoryStream stream)
        {
            RichTextRibbonForm? ribbonForm = CreateRibbonForm();
            ribbonForm.RichEditControl.OpenXmlBytes = stream.ToArray();
            if (serviceController != null)
            {
                serviceController.SetupRichEditControl(this, ribbonForm.RichEditControl);
            }
            ribbonForm.WindowState = FormWindowState.Maximized;
            CloseSplashScreen();
            ShowRibbonFormDialog(ribbonForm);
            ribbonForm.Dispose();
        }
        /// <summary>
        /// Virtual so the display step alone can be replaced while form creation and setup stay as
        /// they are.
        /// </summary>
        protected virtual void ShowRibbonFormDialog(RichTextRibbonForm ribbonForm)
        {
            ribbonForm.ShowDialog();
        }
        protected override void OnActivated()
        {
            base.OnActivated();
            serviceController = Frame.GetController<RichTextServiceController>();
        }
        /// <summary>
        /// Returns null when OfficeWindowsFormsModule is not among the application's modules.
        /// </summary>
        protected override Type GetMailMergeDataType()
        {
            Type result = null;
            OfficeWindowsFormsModule richTextMailMergeModule = Application.Modules.FindModule<OfficeWindowsFormsModule>();
            if (richTextMailMergeModule != null)
            {
                result = richTextMailMergeModule.RichTextMailMergeDataType;
            }
            return result;
        }
        protected virtual RichTextRibbonForm CreateRibbonForm()
        {
            Guard.ArgumentNotNull(serviceController, "RichTextServiceController");
            return serviceController.CreatePreviewForm();
        }
        protected override string GetGridListFilter(ListEditor grid)
        {
            return grid.GetActiveGridViewFilter();
        }
        protected override IList<SortProperty> GetGridListSorting(ListEditor grid)
        {
            return grid.GetSorting();
        }
        /// <summary>
        /// The splash is parented to the frame's template when it is a Form; otherwise parentForm
        /// is null. The title and subtitle are German UI text.
        /// </summary>
        protected override void ShowSplashScreen()
        {
            DevExpress.XtraSplashScreen.SplashScreenManager.ShowFluentSplashScreen(
            new DevExpress.XtraSplashScreen.FluentSplashScreenOptions
            {
                Title = "Seriendruck",
                Subtitle = "Dokument wird zusammengeführt",
                LeftFooter = "",
                RightFooter = "",
                LoadingIndicatorType = FluentLoadingIndicatorType.DoubleCircle,
                OpacityColor = Color.FromArgb(35, 98, 247),
                Opacity = 160,
            },
            parentForm: Frame.Template as Form);
        }

        protected override void CloseSplashScreen()
        {
            // Passing false asks for no exception if the splash form is already closed.
            SplashScreenManager.CloseForm(false);

        }
        /// <summary>
        /// Only RightFooter is sent, so progress messages replace the footer text and leave the
        /// title and subtitle unchanged.
        /// </summary>
        protected override void UpdateSplashScreen(string msg)
        {
            SplashScreenManager.Default.SendCommand(FluentSplashScreenCommand.UpdateOptions, new FluentSplashScreenOptions
            {
                RightFooter = msg,
            });
        }
    }
}
