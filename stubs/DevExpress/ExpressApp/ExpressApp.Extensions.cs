// Stand-in for DevExpress XAF helpers and attributes of the root namespace (DevExpress.ExpressApp): only the members Elledex calls.
using System;
using System.Linq;
using System.Linq.Expressions;
using DevExpress.ExpressApp.Editors;

namespace DevExpress.ExpressApp
{
    /// <summary>Argument checks.</summary>
    public static partial class Guard
    {
        public static void ArgumentNotNull(object value, string name) { if (value == null) throw new ArgumentNullException(name); }
        public static void ArgumentNotNullOrEmpty(string value, string name) { if (string.IsNullOrEmpty(value)) throw new ArgumentException("Value is null or empty.", name); }
        public static void CheckObjectFromObjectSpace(IObjectSpace objectSpace, object obj) { }
    }

    /// <summary>An error whose message is meant for the user (shown without technical details).</summary>
    [Serializable]
    public partial class UserFriendlyException : Exception
    {
        public UserFriendlyException() { }
        public UserFriendlyException(string message) : base(message) { }
        public UserFriendlyException(string message, Exception innerException) : base(message, innerException) { }
        public UserFriendlyException(Exception exception) : base(exception?.Message, exception) { }
    }

    /// <summary>Identifies a view to show (navigation item data): view id, optional object key and class.</summary>
    public partial class ViewShortcut
    {
        public ViewShortcut() { }
        public ViewShortcut(string viewId, string objectKey) { ViewId = viewId; ObjectKey = objectKey; }
        public ViewShortcut(Type objectClass, string objectKey, string viewId) : this(viewId, objectKey) { ObjectClassName = objectClass?.FullName; }
        public string ViewId { get; set; }
        public string ObjectKey { get; set; }
        public string ObjectClassName { get; set; }
        public override string ToString() => ViewId + (string.IsNullOrEmpty(ObjectKey) ? "" : "/" + ObjectKey);
    }

    /// <summary>Creates object spaces that bypass the security system.</summary>
    public partial interface INonSecuredObjectSpaceFactory
    {
        IObjectSpace CreateNonSecuredObjectSpace(Type objectType);
        IObjectSpace CreateNonSecuredObjectSpace<T>();
    }

    /// <summary>Object space factory over the application's providers (registered in the application's services).</summary>
    public partial class ApplicationObjectSpaceFactory : INonSecuredObjectSpaceFactory, DevExpress.ExpressApp.Core.IObjectSpaceFactory
    {
        private readonly XafApplication application;
        public ApplicationObjectSpaceFactory(XafApplication application) { this.application = application; }
        public IObjectSpace CreateNonSecuredObjectSpace(Type objectType) => application.CreateNonsecuredObjectSpace(objectType);
        public IObjectSpace CreateNonSecuredObjectSpace<T>() => CreateNonSecuredObjectSpace(typeof(T));
        public IObjectSpace CreateObjectSpace(Type objectType) => application.CreateObjectSpace(objectType);
        public IObjectSpace CreateObjectSpace<T>() => CreateObjectSpace(typeof(T));
    }
    /// <summary>Shows the find panel in list views of the class.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, Inherited = true)]
    public partial class ListViewFindPanelAttribute : Attribute
    {
        public ListViewFindPanelAttribute(bool showFindPanel) { ShowFindPanel = showFindPanel; }
        public bool ShowFindPanel { get; }
    }

    public static partial class ObjectSpaceExtensions
    {
        /// <summary>The first object of type T that fits the lambda, or null.</summary>
        public static T FirstOrDefault<T>(this IObjectSpace objectSpace, Expression<Func<T, bool>> criteriaExpression, bool inTransaction = false)
            => objectSpace.GetObjectsQuery<T>(inTransaction).FirstOrDefault(criteriaExpression);
    }

    public static partial class ViewItemExtensions
    {
        /// <summary>
        /// Runs the action for each view item of type T (only those with one of the given ids, when
        /// ids are given) once the view's controls exist.
        /// </summary>
        public static void CustomizeViewItemControl<T>(this View view, Controller controller, Action<T> customizeAction, params string[] viewItemIds) where T : ViewItem
        {
            if (!(view is CompositeView composite) || customizeAction == null) return;
            void Apply()
            {
                foreach (var item in composite.GetItems<T>())
                    if (viewItemIds == null || viewItemIds.Length == 0 || Array.IndexOf(viewItemIds, item.Id) >= 0)
                        customizeAction(item);
            }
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

namespace DevExpress.ExpressApp
{
    /// <summary>Ambient (async-flow) context helpers; used as DevExpress.ExpressApp.AmbientContext.X.</summary>
    public static partial class AmbientContext
    {
        /// <summary>A value that flows with the async context (one per async call chain).</summary>
        public partial class AsyncValueManager<T>
        {
            private readonly System.Threading.AsyncLocal<T> value = new System.Threading.AsyncLocal<T>();
            public T Value { get => value.Value; set => this.value.Value = value; }
            public bool CanManageValue => true;
            public void Clear() => value.Value = default;
        }

        /// <summary>Whether an ambient value-manager context is open on the current async flow.</summary>
        public static partial class ValueManagerContext
        {
            private static readonly System.Threading.AsyncLocal<int> depth = new System.Threading.AsyncLocal<int>();
            public static bool IsActive => depth.Value > 0;
            /// <summary>Opens a context; disposing the result closes it.</summary>
            public static IDisposable Enter()
            {
                depth.Value++;
                return new Scope();
            }
            private sealed class Scope : IDisposable
            {
                private bool disposed;
                public void Dispose() { if (!disposed) { disposed = true; depth.Value--; } }
            }
        }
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

namespace DevExpress.ExpressApp.Data
{
    /// <summary>Marks the key property of a non-persistent class.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    public partial class KeyAttribute : Attribute
    {
        public KeyAttribute() { }
    }
}

// The product imports these namespaces without using a type from them; the markers only make the namespaces exist.
namespace DevExpress.ExpressApp.Drawing
{
    internal static class NamespaceMarker { }
}
namespace DevExpress.ExpressApp.ImportExport
{
    internal static class NamespaceMarker { }
}
