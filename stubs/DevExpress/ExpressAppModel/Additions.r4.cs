// Stand-in for XAF application-model attributes (DevExpress.ExpressApp.Model) added by helper r4: only what Elledex uses.
using System;

namespace DevExpress.ExpressApp.Model
{
    /// <summary>Sets the model Index of a member (its place among the view items).</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true)]
    public partial class IndexAttribute : Attribute
    {
        public IndexAttribute(int index)
        {
            Index = index;
        }

        public int Index { get; }
    }
}
