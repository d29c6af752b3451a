using System.Windows.Forms;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Editors;

namespace Elledex.Extensions;

/// <summary>
/// Finding the WinForms editor control of a detail view field.
/// </summary>
public static class DetailViewControlExtensions
{
    /// <summary>
    /// The editor control of the property editor for the field; when the view has no item of that
    /// id, the direct child of the view control bound to the field. Null when there is none or the
    /// controls are not created yet.
    /// </summary>
    public static Control? GetControlByFieldName(this DetailView view, string fieldName)
    {
        if (view is null || string.IsNullOrEmpty(fieldName))
            return null;

        if (view.FindItem(fieldName) is PropertyEditor editor && editor.Control is Control control)
            return control;

        if (view.Control is Control viewControl)
        {
            foreach (Control child in viewControl.Controls)
            {
                foreach (Binding binding in child.DataBindings)
                {
                    if (binding.BindingMemberInfo.BindingField == fieldName) return child;
                }
            }
        }
        return null;
    }
}
