/*
 * Hooks into the lookup editors of a detail view once their WinForms controls exist. Each time a
 * lookup's dropdown opens, it waits briefly, resizes the popup if it is a DropDownPopupFormEx2,
 * and focuses its search box. For lookups bound to Contact or a subtype, a double-click opens the
 * object through the frame's OpenObjectController. Every subscription goes into one
 * CompositeDisposable that is emptied on deactivation.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.ExpressApp.Win.SystemModule;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace Elledex.Module.Controllers
{
    public class LookupEditEventsController : ViewController<DetailView>
    {
        private OpenObjectController openObjectController;
        /// <summary>
        /// Holds the per-editor ControlCreated subscriptions and the inner Popup and DoubleClick
        /// subscriptions, so one Clear releases every handler.
        /// </summary>
        private readonly CompositeDisposable dispColl = new CompositeDisposable();

        public LookupEditEventsController() : base()
        { }
        protected override void OnActivated()
        {
            base.OnActivated();
            openObjectController = Frame.GetController<OpenObjectController>();
            View.Items.Where(x => x.IsOfTypeOrInherits<LookupPropertyEditor>())
                .Select(x => x.GetEventAsObservable("ControlCreated")
                .Select(a => (a.Sender as LookupPropertyEditor).Control)
                .Subscribe(editor =>
                {
                    editor.GetEventAsObservable("Popup")
                    .Select(e => (e.Sender as LookupEdit) as LookupEdit)
                    .Delay(TimeSpan.FromMilliseconds(200))
                    .ObserveOn(System.ComponentModel.AsyncOperationManager.SynchronizationContext)
                    .Subscribe(popup =>
                    {
                        if (popup != null && popup.PopupForm is Elledex.Windows.Dialogs.DevEx.DropDownPopupFormEx2 frm)
                        {
                            frm?.ResizeFormToReleasNow();
                        }
                        if (popup is { PopupForm: { } })
                        {
                            // Searches nested controls for one named "teFind" and focuses the
                            // first match. Nothing happens if there is no such control.
                            popup.PopupForm.Controls.Find("teFind", true).FirstOrDefault()?.Focus();
                        }
                    })
                    .AddToCompositeDisposable(dispColl);
                    // x is the view item captured from the outer query, and its member type
                    // decides whether double-click opening is wired.
                    if(x is LookupPropertyEditor { MemberInfo: { MemberType: not null and var ty } } && typeof(Contact).IsAssignableFrom(ty))
                    {
                        editor.GetEventAsObservable("DoubleClick")
                        .Select(f => (f.Sender as LookupEdit) as LookupEdit)
                        .Delay(TimeSpan.FromMilliseconds(10))
                        .ObserveOn(System.ComponentModel.AsyncOperationManager.SynchronizationContext)
                        .Subscribe(sender =>
                        {
                            try
                            {
                                // The object is opened only while the open action is active, and
                                // any failure is rethrown as a UserFriendlyException.
                                if (openObjectController?.OpenObjectAction?.Active == true)
                                {
                                    openObjectController?.OpenObjectAction?.DoExecute();
                                }
                            }
                            catch (Exception ex)
                            {
                                throw new UserFriendlyException(ex);
                            }
                        })
                        .AddToCompositeDisposable(dispColl);
                    }
                }))
                .ForEach(x => dispColl.Add(x));
        }

        protected override void OnDeactivated()
        {
            // Clear disposes every subscription but keeps the collection usable, so a later
            // activation can add new ones.
            dispColl.Clear();
            base.OnDeactivated();
        }
    }
}
