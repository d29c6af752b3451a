/*
 * Edits a short as a whole-number percentage from 0 to 100, with the spin buttons hidden and the
 * mouse wheel ignored, so the value can only be typed.
 */
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.ExpressApp.Editors;
namespace Elledex.Module.Win
{
    [PropertyEditor(typeof(short), "PercentPropertyEditor", false)]
    public class PercentPropertyEditor : FloatPropertyEditor
    {

        public PercentPropertyEditor(Type objectType, IModelMemberViewItem info)
            : base(objectType, info)
        {
        }
        protected override void OnControlCreated()
        {
            base.OnControlCreated();
            Control.Properties.Buttons[Control.Properties.SpinButtonIndex].Visible = false;
            Control.Properties.MinValue = 0m;
            Control.Properties.MaxValue = 100m;
            Control.Properties.AllowMouseWheel = false;
            // The display format adds a percent sign after the number, so a value of 45 shows as
            // 45%.
            Control.Properties.DisplayFormat.FormatString = "{0:n0}%";
            Control.Properties.EditMask = "P0";
        }
    }
}
