// Stand-in additions for XAF property editors (DevExpress.ExpressApp.Editors): only the members Elledex calls.
namespace DevExpress.ExpressApp.Editors
{
    public abstract partial class PropertyEditor
    {
        /// <summary>True when the editor shows its value through the model's DisplayFormat; editors that format override it.</summary>
        public virtual bool CanFormatPropertyValue => false;
    }
}
