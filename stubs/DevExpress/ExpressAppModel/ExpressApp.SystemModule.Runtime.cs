// Stand-in for the default behaviour of the XAF system controllers (DevExpress.ExpressApp.SystemModule): New, open the
// current object of a list, navigation from the model's NavigationItems and Close; the plainest working form.
using System;
using System.Collections.Generic;
using System.Linq;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Model;

namespace DevExpress.ExpressApp.SystemModule
{
    public partial class NewObjectViewController
    {
        /// <summary>Raised after New created the object (in the new detail view's object space).</summary>
        public event EventHandler<ObjectCreatedEventArgs> ObjectCreated;

        protected override void OnActivated()
        {
            base.OnActivated();
            UpdateNewObjectItems();
        }

        /// <summary>One item per creatable class: the view's class (when not abstract) and its subclasses in the model.</summary>
        protected virtual void UpdateNewObjectItems()
        {
            NewObjectAction.Items.Clear();
            var type = (View as ObjectView)?.ObjectTypeInfo?.Type;
            if (type == null) return;
            var types = new List<Type>();
            if (!type.IsAbstract) types.Add(type);
            var model = Application?.Model?.BOModel;
            if (model != null)
                foreach (var c in model)
                {
                    var t = c.TypeInfo?.Type;
                    if (t != null && t != type && !t.IsAbstract && type.IsAssignableFrom(t) && !types.Contains(t)) types.Add(t);
                }
            foreach (var t in types)
                NewObjectAction.Items.Add(new ChoiceActionItem(t.FullName, Application?.Model?.BOModel?.FirstOrDefault(c => c.TypeInfo?.Type == t)?.Caption ?? t.Name, t));
        }

        /// <summary>Creates the object in a new object space and shows its detail view.</summary>
        protected virtual void New(SingleChoiceActionExecuteEventArgs e)
        {
            var type = e.SelectedChoiceActionItem?.Data as Type ?? (View as ObjectView)?.ObjectTypeInfo?.Type;
            if (type == null || Application == null) return;
            var os = Application.CreateObjectSpace(type);
            var obj = os.CreateObject(type);
            ObjectCreated?.Invoke(this, new ObjectCreatedEventArgs(obj, os));
            e.ShowViewParameters.CreatedView = Application.CreateDetailView(os, obj, true);
        }
    }

    public partial class ObjectCreatedEventArgs : EventArgs
    {
        public ObjectCreatedEventArgs(object createdObject, IObjectSpace objectSpace) { CreatedObject = createdObject; ObjectSpace = objectSpace; }
        public object CreatedObject { get; }
        public IObjectSpace ObjectSpace { get; }
    }

    public partial class ListViewProcessCurrentObjectController
    {
        /// <summary>Shows the detail view of the list's current object in its own object space.</summary>
        protected virtual void ShowObject(SimpleActionExecuteEventArgs e)
        {
            var current = View?.CurrentObject ?? e.CurrentObject;
            if (current == null || Application == null) return;
            var os = Application.CreateObjectSpace(current.GetType());
            var obj = os.GetObject(current) ?? current;
            e.ShowViewParameters.CreatedView = Application.CreateDetailView(os, obj, true);
        }
    }

    public partial class ShowNavigationItemController
    {
        protected override void OnActivated()
        {
            base.OnActivated();
            if (ShowNavigationItemAction.Items.Count == 0) RecreateNavigationItems();
        }

        /// <summary>Items from the model's NavigationItems (groups with their children); Data is the item's ViewShortcut.</summary>
        private void FillNavigationItems()
        {
            ShowNavigationItemAction.Items.Clear();
            var root = (Application?.Model as IModelApplicationNavigationItems)?.NavigationItems;
            if (root?.Items == null) return;
            foreach (var item in root.Items) AddItem(ShowNavigationItemAction.Items, item);
        }

        private static void AddItem(ChoiceActionItemCollection target, IModelNavigationItem model)
        {
            if (model == null || !model.Visible) return;
            var data = model.View == null ? null : new ViewShortcut(model.View.Id, model.ObjectKey);
            var item = new ChoiceActionItem(model.Id, model.Caption ?? model.Id, data) { ImageName = model.ImageName, ToolTip = model.ToolTip, Model = model };
            target.Add(item);
            if (model.Items != null)
                foreach (var child in model.Items) AddItem(item.Items, child);
        }

        /// <summary>Creates the item's view and shows it in the current window.</summary>
        private void ShowNavigationItemView(SingleChoiceActionExecuteEventArgs args)
        {
            var shortcut = args.SelectedChoiceActionItem?.Data as ViewShortcut;
            var modelView = shortcut == null ? null : Application?.FindModelView(shortcut.ViewId);
            if (modelView == null) return;
            View view;
            if (modelView is IModelDetailView dv && !string.IsNullOrEmpty(shortcut.ObjectKey))
            {
                var type = dv.ModelClass?.TypeInfo?.Type;
                var os = Application.CreateObjectSpace(type);
                view = Application.CreateDetailView(os, dv, true, os.GetObjectByKey(type, shortcut.ObjectKey));
            }
            else
                view = Application.CreateView(modelView);
            if (view == null) return;
            args.ShowViewParameters.CreatedView = view;
            args.ShowViewParameters.TargetWindow = TargetWindow.Current;
        }
    }

    /// <summary>The Close action of windows that are not the main window.</summary>
    public partial class CloseWindowController : WindowController
    {
        public CloseWindowController()
        {
            TargetWindowType = WindowType.Child;
            CloseAction = new SimpleAction(this, "Close", "Close") { Caption = "Close" };
            CloseAction.Execute += (s, e) => Window?.Close();
        }

        public SimpleAction CloseAction { get; }

        /// <summary>Not in popups (they have OK/Cancel) nor in the logon window.</summary>
        protected override bool CanActivate()
            => base.CanActivate() && Frame.Context != TemplateContext.PopupWindow && Frame.Context != TemplateContext.LogonWindow;
    }
}
