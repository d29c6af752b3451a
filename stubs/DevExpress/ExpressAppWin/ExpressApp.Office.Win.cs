// Stand-in for the DevExpress XAF Office module for WinForms (DevExpress.ExpressApp.Office.Win): only the members Elledex calls.
using System;
using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.ExpressApp.ApplicationBuilder;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Win.ApplicationBuilder;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.ExpressApp.Win.SystemModule;
using DevExpress.XtraRichEdit;
using Microsoft.Extensions.DependencyInjection;

namespace DevExpress.ExpressApp.Office.Win
{
    /// <summary>Rich text and spreadsheet editors for WinForms.</summary>
    [ToolboxItemFilter("Xaf.Platform.Win")]
    public sealed partial class OfficeWindowsFormsModule : ModuleBase
    {
        public OfficeWindowsFormsModule()
        {
            RequiredModuleTypes.Add(typeof(DevExpress.ExpressApp.Office.OfficeModule));
            RequiredModuleTypes.Add(typeof(SystemWindowsFormsModule));
        }

        /// <summary>The persistent type that stores mail merge templates (null when mail merge is off).</summary>
        public Type RichTextMailMergeDataType { get; set; }
    }

    /// <summary>Options of <see cref="OfficeApplicationBuilderExtensions.AddOffice"/>.</summary>
    public partial class OfficeOptions
    {
        public Type RichTextMailMergeDataType { get; set; }
    }

    public static partial class OfficeApplicationBuilderExtensions
    {
        /// <summary>Adds the Office module; the options are registered as a service.</summary>
        public static IModuleBuilder<IWinApplicationBuilder> AddOffice(this IModuleBuilder<IWinApplicationBuilder> builder, Action<OfficeOptions> configureOptions = null)
        {
            var options = new OfficeOptions();
            configureOptions?.Invoke(options);
            builder.Context.Services.AddSingleton(options);
            return builder.Add<OfficeWindowsFormsModule>();
        }
    }

    /// <summary>Rich text box used in grid cells; it wraps a <see cref="RichEditControl"/>.</summary>
    public partial class RichTextEdit : DevExpress.XtraEditors.BaseEdit
    {
        private readonly RichEditControl innerControl;

        public RichTextEdit()
        {
            innerControl = new RichEditControl { Dock = DockStyle.Fill };
            Controls.Add(innerControl);
        }
    }

    /// <summary>Property editor that edits rich text (RTF/HTML/DOCX) with a <see cref="RichEditControl"/>.</summary>
    public partial class RichTextPropertyEditor : WinPropertyEditor
    {
        public RichTextPropertyEditor(Type objectType, IModelMemberViewItem model) : base(objectType, model)
        {
        }

        /// <summary>The rich edit control, null until the control is created.</summary>
        public RichEditControl RichEditControl { get; private set; }

        /// <summary>The editor's control is a container that hosts the rich edit control.</summary>
        protected override object CreateControlCore()
        {
            RichEditControl = new RichEditControl { Dock = DockStyle.Fill };
            return new RichEditorContainer(RichEditControl);
        }
    }

    /// <summary>The form that shows a rich text document with a ribbon.</summary>
    public partial class RichTextRibbonForm : DevExpress.XtraBars.Ribbon.RibbonForm
    {
        public RichTextRibbonForm()
        {
            RichEditControl = new RichEditControl { Dock = DockStyle.Fill };
            Controls.Add(RichEditControl);
        }

        public RichEditControl RichEditControl { get; }
    }

    public partial class CustomizeRichEditEventArgs : EventArgs
    {
        public CustomizeRichEditEventArgs(RichEditControl richEditControl)
        {
            RichEditControl = richEditControl;
        }

        public RichEditControl RichEditControl { get; }
    }

    /// <summary>Sets up the rich edit controls of a view and lets other controllers customize them.</summary>
    public partial class RichTextServiceController : ViewController
    {
        /// <summary>Raised for every rich edit control the controller sets up.</summary>
        public event EventHandler<CustomizeRichEditEventArgs> CustomizeRichEditControl;

        protected virtual void OnCustomizeRichEditControl(object sender, CustomizeRichEditEventArgs e) => CustomizeRichEditControl?.Invoke(sender, e);

        /// <summary>Raises <see cref="CustomizeRichEditControl"/> for <paramref name="richEditControl"/>.</summary>
        public void SetupRichEditControl(object sender, RichEditControl richEditControl)
        {
            if (richEditControl != null)
            {
                OnCustomizeRichEditControl(richEditControl, new CustomizeRichEditEventArgs(richEditControl));
            }
        }

        /// <summary>Creates a form that previews a document.</summary>
        public RichTextRibbonForm CreatePreviewForm()
        {
            var form = new RichTextRibbonForm();
            SetupRichEditControl(this, form.RichEditControl);
            return form;
        }
    }

    /// <summary>Shows the current object's data merged into a document.</summary>
    public partial class ShowInDocumentController : ViewController
    {
    }
}
