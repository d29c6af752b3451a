using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.XtraEditors;
using System;

namespace Elledex.Module.Win.Editors;

/// <summary>
/// Custom editor for displaying HTML-formatted labels with automatic sizing.
/// Provides support for rich text formatting in label controls.
/// </summary>
/// <remarks>
/// Key features:
/// - Supports HTML string formatting
/// - Auto-sizing based on content
/// - Dock-aware layout
/// - Seamless integration with DevExpress XAF framework
/// </remarks>
[PropertyEditor(typeof(string), "LabelControlEditor", false)]
public class LabelControlEditor : WinPropertyEditor
{
    public LabelControlEditor(Type objectType, IModelMemberViewItem model) : base(objectType, model)
    {
    }
    /// <summary>
    /// XAF calls this once per editor to build the control; the label is read-only, so no value is
    /// written back.
    /// </summary>
    protected override object CreateControlCore()
    {
        LabelControl labelControl = new();
        // Lets the bound text carry HTML tags, which the label renders as formatting rather than
        // showing literally.
        labelControl.AllowHtmlString = true;
        labelControl.Dock = System.Windows.Forms.DockStyle.Fill;
        labelControl.AutoSizeMode = LabelAutoSizeMode.Horizontal;
        // Binds the property value to the label's Text, so value changes replace the displayed
        // HTML.
        ControlBindingProperty = "Text";
        return labelControl;
    }
}
