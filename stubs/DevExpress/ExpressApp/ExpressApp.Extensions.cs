// Stand-in for DevExpress XAF helpers and attributes of the root namespace (DevExpress.ExpressApp): only the members Elledex calls.
using System;
using System.Linq;
using System.Linq.Expressions;
using DevExpress.ExpressApp.Editors;

namespace DevExpress.ExpressApp
{
    /// <summary>Shows the find panel in list views of the class.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, Inherited = true)]
    public partial class ListViewFindPanelAttribute : Attribute
    {
        public ListViewFindPanelAttribute(bool showFindPanel) { ShowFindPanel = showFindPanel; }
        public bool ShowFindPanel { get; }
    }

    /// <summary>Shows the auto filter row in list views of the class.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, Inherited = true)]
    public partial class ListViewAutoFilterRowAttribute : Attribute
    {
        public ListViewAutoFilterRowAttribute(bool showAutoFilterRow) { ShowAutoFilterRow = showAutoFilterRow; }
        public bool ShowAutoFilterRow { get; }
    }

    public static partial class ObjectSpaceExtensions
    {
        /// <summary>The first object of type T that fits the lambda, or null.</summary>
        public static T FirstOrDefault<T>(this IObjectSpace objectSpace, Expression<Func<T, bool>> criteriaExpression, bool inTransaction = false)
            => objectSpace.GetObjectsQuery<T>(inTransaction).FirstOrDefault(criteriaExpression);
    }

    public static partial class ViewItemExtensions
    {
        /// <summary>Runs the action for each view item of type T once the view's controls exist.</summary>
        public static void CustomizeViewItemControl<T>(this View view, Controller controller, Action<T> customizeAction) where T : ViewItem
        {
            if (!(view is CompositeView composite) || customizeAction == null) return;
            void Apply() { foreach (var item in composite.GetItems<T>()) customizeAction(item); }
            if (view.IsControlCreated) Apply();
            else
            {
                EventHandler handler = null;
                handler = (s, e) => { view.ControlsCreated -= handler; Apply(); };
                view.ControlsCreated += handler;
            }
        }
    }

    public partial class XafApplication
    {
        /// <summary>Connection string used when the application is created by design-time tools.</summary>
        public static string DesignTimeConnectionString { get; set; }
        public IObjectSpace CreateObjectSpace<T>() => CreateObjectSpace(typeof(T));
        public string CurrentAspect { get; private set; }
        /// <summary>Sets the UI culture and model aspect (e.g. "de-DE").</summary>
        public void SetLanguage(string language)
        {
            CurrentAspect = language;
            if (!string.IsNullOrEmpty(language))
                System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(language);
        }
    }
}

namespace DevExpress.ExpressApp.Design
{
    /// <summary>Creates the application for design-time tools (model editor).</summary>
    public partial interface IDesignTimeApplicationFactory
    {
        XafApplication Create();
    }
}

namespace DevExpress.ExpressApp.AmbientContext
{
    /// <summary>A value that flows with the async context (one per async call chain).</summary>
    public partial class AsyncValueManager<T>
    {
        private readonly System.Threading.AsyncLocal<T> value = new System.Threading.AsyncLocal<T>();
        public T Value { get => value.Value; set => this.value.Value = value; }
        public bool CanManageValue => true;
        public void Clear() => value.Value = default;
    }
}

namespace DevExpress.ExpressApp.Core
{
    /// <summary>Creates object spaces (as registered in the application's services).</summary>
    public partial interface IObjectSpaceFactory
    {
        IObjectSpace CreateObjectSpace(Type objectType);
        IObjectSpace CreateObjectSpace<T>();
    }
}
