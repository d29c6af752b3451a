/*
 * Adds XafApplication helpers that build detail views, either in a fresh object space or in one
 * the caller supplies. The views are shown at once or handed to an action's ShowViewParameters for
 * display. The class also gives shortcuts to the current user, the navigation model node and the
 * messaging service.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Xpo;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Services;
using System.Threading.Tasks;

namespace Elledex.Extensions;

public static class XafApplicationExtensions
{
    /// <summary>
    /// Creates an object space for the XPO type T.
    /// </summary>
    public static IObjectSpace CreateObjectSpace<T> (this XafApplication app) where T : XPBaseObject => app.CreateObjectSpace(typeof(T));

    public static DetailView? CreateDetailView<T>(this XafApplication app, T objToShow, ActionBaseEventArgs eventArgs) where T : XPBaseObject
    {
        // A null object yields no view and leaves eventArgs untouched.
        if (objToShow == null) return null;

        var os = app.CreateObjectSpace<T>();
        // The object is looked up by its Oid property value in the new object space and loaded
        // asynchronously, so the view does not work on the caller's instance.
        var detailView = app.CreateDetailViewWithAsyncObjectLoad(os, objToShow, objToShow.GetPropertyValue("Oid"));

        // These parameters make the action open the view in a new window, with all controllers
        // created.
        eventArgs.ShowViewParameters.CreateAllControllers = true;
        eventArgs.ShowViewParameters.TargetWindow = TargetWindow.NewWindow;
        eventArgs.ShowViewParameters.Context = TemplateContext.View;
        eventArgs.ShowViewParameters.CreatedView = detailView;


        return detailView;

    }
    public static void OpenDetailView<T>(this XafApplication app, T objToShow)
    {
        var newOs = app.CreateObjectSpace<T>();
        // GetObject brings the instance into the new object space, so edits there are kept apart
        // from the caller's object space.
        var o = newOs.GetObject(objToShow);
        var detailView = app.CreateDetailView(newOs, o);
        app.ShowViewStrategy.ShowViewFromCommonView(detailView);
    }

    public static void OpenDetailViewUnsavedItems<T>(this XafApplication app, T objToShow, IObjectSpace sourceOs)
    {
        // Stays in the caller's object space so its unsaved changes remain visible; if GetObject
        // returns null, the passed instance itself is shown.
        var inAnObjectSpace = sourceOs.GetObject(objToShow);
        var o = inAnObjectSpace is null ? objToShow : inAnObjectSpace;
        var detailView = app.CreateDetailView(sourceOs, o);
        app.ShowViewStrategy.ShowViewFromCommonView(detailView);
    }
    /// <summary>
    /// Unlike the overload without eventArgs, this does not show the view but sets it as
    /// CreatedView for the action to display; viewTag is stored in Tag and is null by default.
    /// </summary>
    public static DetailView OpenDetailView<T>(this XafApplication app, T objToShow, ActionBaseEventArgs eventArgs, string? viewTag = null)
    {
        var newOs = app.CreateObjectSpace<T>();
        var o = newOs.GetObject(objToShow);
        var detailView = app.CreateDetailView(newOs, o);
        detailView.Tag = viewTag;
        eventArgs.ShowViewParameters.CreatedView = detailView;

        return detailView;

    }
    public static DetailView CreateNewObjectAndDetailView<T>(this XafApplication app, ActionBaseEventArgs eventArgs) where T : XPBaseObject
    {
        var newOs = app.CreateObjectSpace<T>();
        // The new object exists only in this fresh object space.
        var o = newOs.CreateObject<T>();
        var detailView = app.CreateDetailView(newOs, o);

        eventArgs.ShowViewParameters.CreatedView = detailView;
        return detailView;
    }

    extension(XafApplication? app)
    {
        // Null when app or its Security is null, or when the logged-on user is not an
        // ApplicationUser.
        public ApplicationUser? CurrentUser => app?.Security?.User as ApplicationUser;
    }

    public static IModelRootNavigationItems? GetModelRootNavigationItems(this XafApplication? app)
    {
        // Null for a null app, or when the NavigationItems node is not an
        // IModelRootNavigationItems.
        return app?.Model.GetNode("NavigationItems") as IModelRootNavigationItems;
    }

    /// <summary>
    /// Delegates to the MessagingService of the app's service provider, with Elledex as the default
    /// caption.
    /// </summary>
    public static Task<bool> GetUserChoiceAsync(this XafApplication app, string message, string caption="Elledex")
    {
        return app.ServiceProvider.MessagingService.GetUserChoiceAsync(message, caption);
    }

    /// <summary>
    /// Delegates the same way as GetUserChoiceAsync, but only shows the message and waits for no
    /// answer.
    /// </summary>
    public static void ShowInfoBox(this XafApplication app, string message, string caption = "Elledex")
    {
        app.ServiceProvider.MessagingService.ShowInfoBox(message, caption);
    }
}
