// Stand-in additions for XAF WinForms editors (DevExpress.ExpressApp.Win.Editors, DevExpress.ExpressApp.Scheduler.Win): only the members Elledex calls.
using System;
using DevExpress.ExpressApp.Model;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.ExpressApp.Win.Editors
{
    /// <summary>Editor for floating-point (and other numeric) properties, shown in a SpinEdit.</summary>
    public partial class FloatPropertyEditor : DXPropertyEditor
    {
        public FloatPropertyEditor(Type objectType, IModelMemberViewItem model) : base(objectType, model)
        {
        }

        public new SpinEdit Control => base.Control as SpinEdit;

        protected override object CreateControlCore() => new SpinEdit();

        protected override RepositoryItem CreateRepositoryItem() => new RepositoryItemSpinEdit();
    }
}

namespace DevExpress.ExpressApp.Scheduler.Win
{
    public partial class SchedulerListEditor
    {
        /// <summary>The object space of the list's collection source (set by Setup).</summary>
        protected IObjectSpace ObjectSpace { get; private set; }

        /// <summary>Connects the editor to the collection source it shows.</summary>
        public void Setup(CollectionSourceBase collectionSource, XafApplication application)
        {
            ObjectSpace = collectionSource?.ObjectSpace;
        }
    }
}
