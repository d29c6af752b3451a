/*
 * Drives a WinForms date editor for a task's due date, whose calendar popup colours and disables
 * days using data loaded each time it opens. Setup stores the application and creates the adorner
 * manager, and SetupRepositoryItem wires five calendar events. On each BeforePopup the editor
 * shows a badge, loads blocked dates and per-day counts for the current task's user, and swaps
 * them into the two shared fields. It then removes the badge and repaints. DrawItem and
 * DisableCalendarDate read those fields for every day cell, and Closed detaches DrawItem until the
 * next BeforePopup attaches it again.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.Utils.Extensions;
using DevExpress.Utils.VisualEffects;
using DevExpress.XtraEditors.Calendar;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Popup;
using DevExpress.XtraEditors.Repository;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Elledex.Module.Win.Editors {
    /// <summary>
    /// Registered for DateTime properties under the alias DueDatePropertyEditor but not as the
    /// default editor, so a view model has to name it; as an IComplexViewItem it gets Setup called
    /// with the view's object space and application.
    /// </summary>
    [PropertyEditor(typeof(DateTime), "DueDatePropertyEditor", false)]
    public class DueDatePropertyEditor : StringPropertyEditor, IComplexViewItem {
        private IObjectSpace objectSpace;
        private XafApplication app;
        private RepositoryItemDateEdit repositoryItem;
        private AdornerUIManager adorner;
        /// <summary>
        /// Starts empty so the draw and disable handlers can run before the first load; each
        /// completed load replaces the whole bag rather than adding to it.
        /// </summary>
        private ConcurrentBag<DateTime> blockedDates = new ConcurrentBag<DateTime>();
        /// <summary>
        /// Per-day counts from the last load; null until the first BeforePopup load completes, and
        /// passed to the helper methods as it is.
        /// </summary>
        private ConcurrentDictionary<DateTime, int> listCounts;
        public DueDatePropertyEditor(Type objectType, IModelMemberViewItem info)
            : base(objectType, info) {
        }
        /// <summary>
        /// Null when there is no view or when the view's current object is not a Task, so every use
        /// goes through null-conditional access.
        /// </summary>
        private BusinessObjects.Task CurrentTask => View?.CurrentObject as BusinessObjects.Task;

        // Direkt-Event-Handler statt anonymer Lambdas -sonst unentfernbar
        public void Setup(IObjectSpace objectSpace, XafApplication application) {
            this.objectSpace = objectSpace;
            app = application;
            // If construction fails, the extension reports it to the user; Dispose and
            // SetBadgeOffset both cope with a null adorner.
            try {
                adorner = new AdornerUIManager();
            } catch (Exception ex) {
                ex.ShowAndThrowUserFriendlyException("Die Einstellungen des Fälligkeitsblockers konnten leider nicht geladen werden. Die Einfärbungen und Sperren werden nicht korrekt angezeigt.");
            }
        }
        protected override object CreateControlCore() => new DateTimeEdit();

        /// <summary>
        /// The DateTimeEdit control takes its settings and events from this RepositoryItemDateEdit.
        /// </summary>
        protected override RepositoryItem CreateRepositoryItem() => new RepositoryItemDateEdit();

        protected override void SetupRepositoryItem(RepositoryItem item) {
            base.SetupRepositoryItem(item);
            // Kept in a field so the handlers and Dispose reach the same instance the events were
            // attached to.
            repositoryItem = item as RepositoryItemDateEdit;
            repositoryItem.ShowWeekNumbers = true;
            // Null input is allowed, so the due date can be cleared.
            repositoryItem.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
            repositoryItem.BeforePopup += RepositoryItem_BeforePopup;
            repositoryItem.Popup += RepositoryItem_Popup;
            repositoryItem.Closed += RepositoryItem_Closed;
            repositoryItem.DisableCalendarDate += RepositoryItem_DisableCalendarDate;
            // DrawItem is attached here and again in BeforePopup; BeforePopup removes it before
            // adding, so it is never attached twice.
            repositoryItem.DrawItem += Item_DrawItem;
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (repositoryItem != null) {
                    repositoryItem.DrawItem -= Item_DrawItem;
                    repositoryItem.BeforePopup -= RepositoryItem_BeforePopup;
                    repositoryItem.Popup -= RepositoryItem_Popup;
                    repositoryItem.Closed -= RepositoryItem_Closed;
                    repositoryItem.DisableCalendarDate -= RepositoryItem_DisableCalendarDate;
                }

                // Disposes the badges before the manager; adorner is null when Setup never ran or
                // construction failed.
                adorner?.DisposeSafely();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Detaching DrawItem after closing stops custom painting until the next BeforePopup adds
        /// it back.
        /// </summary>
        private void RepositoryItem_Closed(object sender, ClosedEventArgs e) {
            if (repositoryItem == null) {
                return;
            }
            repositoryItem.DrawItem -= Item_DrawItem;
        }
        private void RepositoryItem_Popup(object sender, EventArgs e) {
            // Offset vor dem Popup setzen, BeforePopup ist zu spät ist noch nicht sichtbar
            adorner.SetBadgeOffset();

            // Fehlerhaftes Datum im Kalender zurücksetzen
            if (CurrentTask is { DueDate: { } dueDate }
                && dueDate < new DateTime(2000, 1, 1)
                && sender is DateTimeEdit dateEdit
                && dateEdit.GetPopupEditForm() is PopupDateEditForm form) {
                // Both fields are read once so the helper gets one consistent pair even if a
                // running load replaces them.
                ConcurrentDictionary<DateTime, int> lc = listCounts;   // Snapshot
                ConcurrentBag<DateTime> bd = blockedDates;

                // Only a stored due date before 1 January 2000 gets here; the calendar is moved to
                // what GetNextFreeDayFromData returns for the due date plus 30 days, e.g. a due
                // date of 1 March 1999 is passed as 31 March 1999.
                form.Calendar.DateTime = DueDateEditorHelper.GetNextFreeDayFromData(lc, bd, CurrentTask, dueDate.AddDays(30));
            }
        }

        /// <summary>
        /// async void because it is an event handler; exceptions raised inside the try are passed
        /// to Save instead of reaching the UI loop.
        /// </summary>
        private async void RepositoryItem_BeforePopup(object sender, EventArgs e) {
            DateTimeEdit lookUpEdit = sender as DateTimeEdit;
            // Handles are created first so the popup form exists and can own the badge.
            lookUpEdit.EnsureCreateHandle();
            PopupBaseForm popupDateEditForm = lookUpEdit?.GetPopupEditForm();
            if (popupDateEditForm != null) {
                popupDateEditForm.EnsureCreateHandle();
            }
            // The badge is visible while the data loads; CreateBadge adds none when the popup form
            // is null.
            adorner.CreateBadge(popupDateEditForm, lookUpEdit);
            try {
                // Removing before adding leaves exactly one subscription, whether or not Closed
                // detached it.
                repositoryItem.DrawItem -= Item_DrawItem;
                repositoryItem.DrawItem += Item_DrawItem;
                (ConcurrentBag<DateTime> bds, ConcurrentDictionary<DateTime, int> lcs) = await DueDateEditorHelper.LoadDueDateDataAsync(app, CurrentTask?.User);
                // The fields change only after the await, so cells drawn in the meantime use the
                // previous pair.
                blockedDates = bds;
                listCounts = lcs;
                // The badge goes and the popup is refreshed so every day cell is redrawn with the
                // new data.
                adorner.RemoveBadges();
                ((Control)lookUpEdit.GetPopupEditForm())?.Refresh();
            } catch (Exception ex) {
                // On failure the fields keep the data from the previous load.
                ex.Save();
            }
        }

        private void Item_DrawItem(object sender, CustomDrawDayNumberCellEventArgs e) {
            try {
                // Runs for each day cell; the state for e.Date comes from the loaded data and the
                // task's current due date, and is then turned into colours.
                DayInfo info = DueDateEditorHelper.GetDayInfo(e.Date, listCounts, blockedDates, CurrentTask?.DueDate);
                DueDatePropertyEditorUiHelpers.ApplyDayInfoToDrawEvent(e, info);
            } catch (Exception ex) {
                // The reset sits in its own try so a failure there cannot stop the original
                // exception from being saved.
                try {
                    e.Style.BackColor = System.Drawing.Color.Transparent;
                    e.Style.FontStyleDelta = System.Drawing.FontStyle.Regular;
                } catch { }
                ex.Save();
            }
        }

        private void RepositoryItem_DisableCalendarDate(object sender, DisableCalendarDateEventArgs e) {
            // Only day cells of the month view are disabled; the other calendar views leave every
            // cell selectable.
            if (e.View != DateEditCalendarViewType.MonthInfo) {
                return;
            }

            try {
                // On an exception IsDisabled keeps its previous value and the error is saved.
                e.IsDisabled = DueDateEditorHelper.IsDayBlockedAliasDisabled(e.Date, blockedDates, listCounts);
            } catch (Exception ex) {
                ex.Save();
            }
        }
    }

    /// <summary>
    /// Extension helpers shared by every editor instance for the loading badge, plus the mapping
    /// from a day state to cell colours and font.
    /// </summary>
    public static class DueDatePropertyEditorUiHelpers {
        /// <summary>
        /// Static, so badge changes on all adorner managers in the process are serialized, not only
        /// those on one manager.
        /// </summary>
        private static readonly object badgeLock = new object();

        public static void CreateBadge(this AdornerUIManager adorner, ContainerControl ownerForm, Control targetControl) {
            if (ownerForm == null || targetControl == null) {
                return;
            }
            lock (badgeLock) {
                // The popup form becomes the owner and old badges are removed first, so the
                // manager holds just the new badge; exceptions are swallowed so opening the popup
                // is never interrupted.
                try {
                    adorner.Owner = ownerForm;
                    adorner.RemoveBadges();
                    var badge = new Badge {
                        TargetElement = targetControl
                    };
                    badge.Properties.Text = MiscellaneousExtensions.TxTLadeDaten;
                    badge.Appearance.BackColor = System.Drawing.Color.LightYellow;
                    badge.Appearance.ForeColor = System.Drawing.Color.DarkSlateGray;
                    badge.Appearance.FontSizeDelta = 2;
                    adorner.Elements.Add(badge);
                    return;
                } catch {
                }
            }
        }
        public static void RemoveBadges(this AdornerUIManager adorner) {
            lock (badgeLock) {
                // ToList copies the badges first, because removing from Elements while enumerating
                // it would break the enumeration.
                foreach (Badge existingElement in adorner.Elements.OfType<Badge>().ToList()) {
                    adorner.Elements.Remove(existingElement);
                    existingElement.Dispose();
                }
            }
        }

        /// <summary>Entfernt alle Badges und gibt den Manager frei</summary>
        public static void DisposeSafely(this AdornerUIManager adorner) {
            adorner.RemoveBadges();   // Elemente einzeln disposen DevExpress
            adorner.Dispose();        // dann den Manager disposen
        }

        // adorner kann null sein, wenn das UI-Setup fehlgeschlagen ist
        public static void SetBadgeOffset(this AdornerUIManager adorner) {
            lock (badgeLock) {
                try {
                    if (adorner?.Owner == null) {
                        return;
                    }
                    Badge badge = adorner?.Elements.OfType<Badge>().FirstOrDefault();
                    if (badge.IsNotNull()) {
                        // Places the badge 200 px from the right and 130 px from the bottom but at
                        // least 20 px in: an owner of 500×300 gives (300, 170), one of 150×100
                        // gives (20, 20).
                        Point offset = new Point(Math.Max(20, adorner.Owner.Width - 200), Math.Max(20, adorner.Owner.Height - 130));
                        // Owners without a handle or already disposed are skipped; otherwise the
                        // offset is set on the owner's UI thread, through Invoke when called from
                        // another thread.
                        if (adorner.Owner.IsHandleCreated && !adorner.Owner.IsDisposed) {
                            if (adorner.Owner.InvokeRequired) {
                                adorner.Owner.Invoke(() => badge.Properties.Offset = offset);
                            } else {
                                badge.Properties.Offset = offset;
                            }
                        }
                    }
                    return;
                } catch {
                }
            }
        }


        /// <summary>
        /// Wendet die Farbgebung für das Ereignis „CustomDrawDayNumberCell“ auf den gerenderten Tageseintrag an.
        /// </summary>
        public static void ApplyDayInfoToDrawEvent(CustomDrawDayNumberCellEventArgs e, DayInfo info) {
            // Other calendar views keep their default styling.
            if (e.View != DateEditCalendarViewType.MonthInfo) {
                return;
            }
            // Basis-Reset
            e.Style.BackColor = System.Drawing.Color.Transparent;
            // Every state starts from the same transparent, black, regular look, and states not
            // handled in the switch keep it.
            e.Style.ForeColor = System.Drawing.Color.Black;
            e.Style.FontStyleDelta = System.Drawing.FontStyle.Regular;

            // Strikeout is added only for DisabledOrHoliday, Red and Blocked, and only when info
            // asks for it.
            switch (info.State) {
                case DueDateState.DisabledOrHoliday:
                    e.Style.BackColor = System.Drawing.Color.DarkGray;
                    e.Style.ForeColor = System.Drawing.Color.Red;
                    if (info.Strikeout) {
                        e.Style.FontStyleDelta |= System.Drawing.FontStyle.Strikeout;
                    }

                    break;

                case DueDateState.Red:
                    e.Style.BackColor = System.Drawing.Color.LightGray;
                    e.Style.ForeColor = System.Drawing.Color.Red;
                    if (info.Strikeout) {
                        e.Style.FontStyleDelta |= System.Drawing.FontStyle.Strikeout;
                    }

                    break;

                case DueDateState.Past:
                    // Vergangenes Datum weiterhin grau bleiben
                    e.Style.BackColor = System.Drawing.Color.LightGray;
                    break;

                case DueDateState.Orange:
                    e.Style.BackColor = System.Drawing.Color.LightGoldenrodYellow;
                    break;

                case DueDateState.Blocked:
                    e.Style.BackColor = System.Drawing.Color.PaleVioletRed;
                    e.Style.ForeColor = System.Drawing.Color.Black;
                    e.Style.FontStyleDelta |= System.Drawing.FontStyle.Bold;
                    if (info.Strikeout) {
                        e.Style.FontStyleDelta |= System.Drawing.FontStyle.Strikeout;
                    }
                    break;
                case DueDateState.Free:
                    // A free day that is today keeps the transparent background and is made bold
                    // below instead.
                    if (!info.IsToday) {
                        e.Style.BackColor = System.Drawing.Color.LightGreen;
                    }

                    break;
            }
            // Bold is added after the switch, so it combines with any state's colours.
            if (info.IsToday || info.IsDueDateOfTask) {
                e.Style.FontStyleDelta |= System.Drawing.FontStyle.Bold;
            }
        }
    }
}
