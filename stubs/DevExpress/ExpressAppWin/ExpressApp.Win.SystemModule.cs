// Stand-in for the DevExpress XAF WinForms system module (DevExpress.ExpressApp.Win.SystemModule): only the members Elledex calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.SystemModule;

namespace DevExpress.ExpressApp.Win.SystemModule
{
    /// <summary>The module every XAF WinForms application needs.</summary>
    [ToolboxItemFilter("Xaf.Platform.Win")]
    public sealed partial class SystemWindowsFormsModule : ModuleBase
    {
        public SystemWindowsFormsModule()
        {
            RequiredModuleTypes.Add(typeof(DevExpress.ExpressApp.SystemModule.SystemModule));
        }
    }

    /// <summary>Saves and cancels changes in WinForms views.</summary>
    public partial class WinModificationsController : ModificationsController
    {
    }

    /// <summary>Creates new objects from WinForms list and detail views.</summary>
    public partial class WinNewObjectViewController : NewObjectViewController
    {
    }

    /// <summary>Back/forward navigation between the views shown in a window.</summary>
    public partial class WinViewNavigationController : WindowController
    {
    }

    /// <summary>Shows the startup navigation item when the main window opens.</summary>
    public partial class WinShowStartupNavigationItemController : WindowController
    {
    }

    /// <summary>Exports list views to files.</summary>
    public partial class WinExportController : ExportController
    {
    }

    /// <summary>The WinForms variant of the controller that opens the selected object.</summary>
    public partial class OpenObjectController : ViewController
    {
        public OpenObjectController()
        {
            OpenObjectAction = new SimpleAction(this, "OpenObject", "View");
        }

        public SimpleAction OpenObjectAction { get; }
    }

    /// <summary>
    /// Checks for concurrent changes of the objects in a view and lets the user decide on a
    /// conflict.
    /// </summary>
    public partial class LockController : ViewController
    {
        /// <summary>Raised to collect the objects whose modification is checked.</summary>
        public event EventHandler<CustomCollectModifiedObjectsEventArgs> CustomCollectModifiedObjects;

        /// <summary>Raised when a simultaneous modification was detected; handlers may resolve it.</summary>
        public event EventHandler<CustomProcessSimultaneousModificationsExceptionEventArgs> CustomProcessSimultaneousModificationsException;

        protected virtual void OnCustomCollectModifiedObjects(CustomCollectModifiedObjectsEventArgs e) => CustomCollectModifiedObjects?.Invoke(this, e);

        protected virtual void OnCustomProcessSimultaneousModificationsException(CustomProcessSimultaneousModificationsExceptionEventArgs e) => CustomProcessSimultaneousModificationsException?.Invoke(this, e);

        /// <summary>Returns the objects to check: the handlers' list, or just <paramref name="currentModifiedObject"/>.</summary>
        public IList CollectModifiedObjects(object currentModifiedObject)
        {
            var args = new CustomCollectModifiedObjectsEventArgs(currentModifiedObject);
            OnCustomCollectModifiedObjects(args);
            if (!args.Handled && currentModifiedObject != null && !args.ModifiedObjects.Contains(currentModifiedObject))
            {
                args.ModifiedObjects.Add(currentModifiedObject);
            }
            return args.ModifiedObjects;
        }

        /// <summary>Returns true when a handler dealt with <paramref name="exception"/>.</summary>
        public bool ProcessSimultaneousModificationsException(Exception exception)
        {
            var args = new CustomProcessSimultaneousModificationsExceptionEventArgs(exception);
            OnCustomProcessSimultaneousModificationsException(args);
            return args.Handled;
        }
    }

    public partial class CustomCollectModifiedObjectsEventArgs : HandledEventArgs
    {
        public CustomCollectModifiedObjectsEventArgs(object currentModifiedObject)
        {
            CurrentModifiedObject = currentModifiedObject;
        }

        public object CurrentModifiedObject { get; }

        public IList ModifiedObjects { get; } = new ArrayList();
    }

    public partial class CustomProcessSimultaneousModificationsExceptionEventArgs : HandledEventArgs
    {
        public CustomProcessSimultaneousModificationsExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    /// <summary>Hides grid cells the current user may not read.</summary>
    public partial class GridListEditorMemberLevelSecurityController : ViewController<ListView>
    {
    }

    /// <summary>Print, print preview and page setup of the current view.</summary>
    public partial class PrintingController : ViewController
    {
        public PrintingController()
        {
            PrintAction = new SimpleAction(this, "Print", "Print");
            PrintAction.Execute += (sender, e) => Print();
            PrintPreviewAction = new SimpleAction(this, "PrintPreview", "Print");
            PrintPreviewAction.Execute += (sender, e) => ShowPrintPreview();
            PageSetupAction = new SimpleAction(this, "PageSetup", "Print");
        }

        public SimpleAction PrintAction { get; }

        public SimpleAction PrintPreviewAction { get; }

        public SimpleAction PageSetupAction { get; }

        public event EventHandler<CustomShowPrintPreviewEventArgs> CustomShowPrintPreview;

        public event EventHandler<CustomPrintEventArgs> CustomPrint;

        protected virtual void OnCustomShowPrintPreview(CustomShowPrintPreviewEventArgs args) => CustomShowPrintPreview?.Invoke(this, args);

        protected virtual void OnCustomPrint(CustomPrintEventArgs args) => CustomPrint?.Invoke(this, args);

        public void Print()
        {
            var args = new CustomPrintEventArgs();
            OnCustomPrint(args);
            // Left out by the stand-in: print the view's control when no handler printed it.
        }

        public void ShowPrintPreview()
        {
            var args = new CustomShowPrintPreviewEventArgs();
            OnCustomShowPrintPreview(args);
            // Left out by the stand-in: show the print preview of the view's control when no handler showed it.
        }
    }

    public partial class CustomShowPrintPreviewEventArgs : HandledEventArgs
    {
    }

    public partial class CustomPrintEventArgs : HandledEventArgs
    {
    }

    /// <summary>How the items of the skin-choosing action are filled.</summary>
    public enum ChooseSkinActionItemsInitializationMode
    {
        Default,
        AllCollection,
        OnlyAvailableSkins,
    }

    /// <summary>Lets the user choose the application's skin.</summary>
    public partial class ChooseSkinController : WindowController
    {
        public static ChooseSkinActionItemsInitializationMode ChooseSkinActionItemsInitializationMode { get; set; } = ChooseSkinActionItemsInitializationMode.Default;
    }

    /// <summary>Builds the list of skins offered by <see cref="ChooseSkinController"/>.</summary>
    public partial class DefaultSkinListGenerator
    {
        /// <summary>Whether the bonus skins are registered before the list is built.</summary>
        public static bool AllowRegisterBonusSkins { get; set; } = true;
    }
}
