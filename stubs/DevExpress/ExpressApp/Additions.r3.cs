// Stand-in for DevExpress XAF additions (XafApplication.CreateDetailViewWithAsyncObjectLoad, ViewController.TypeOfView, ChoiceActionItemCollection.FirstActiveItem): only the members Elledex calls.
using System;
using System.Linq;

namespace DevExpress.ExpressApp
{
    public partial class XafApplication
    {
        /// <summary>
        /// A detail view whose current object is the object with this key, loaded in the given object space.
        /// The object is loaded at once, not in the background.
        /// </summary>
        public DetailView CreateDetailViewWithAsyncObjectLoad(IObjectSpace objectSpace, object obj, object objectKey)
        {
            object current = null;
            if (obj != null && objectKey != null) current = objectSpace.GetObjectByKey(obj.GetType(), objectKey);
            return CreateDetailView(objectSpace, current ?? objectSpace.GetObject(obj));
        }
    }

    public partial class ViewController
    {
        /// <summary>The view class the controller works with (ViewController&lt;TView&gt; sets typeof(TView)); null means any view.</summary>
        public Type TypeOfView { get; set; }
    }
}

namespace DevExpress.ExpressApp.Actions
{
    public partial class ChoiceActionItemCollection
    {
        /// <summary>The first item that is active; null if none is.</summary>
        public ChoiceActionItem FirstActiveItem => this.FirstOrDefault(item => item.Active.ResultValue);
    }
}
