/*
 * Extension helpers that find the current user's Outlook export settings and open or pick the
 * Outlook contacts folder those settings point to.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.Xpo;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using NetOffice.OutlookApi;
using NetOffice.OutlookApi.Enums;

namespace Elledex.Module.Win.Controllers.Exports
{
    public static class ExportContactToOutlook
    {
        public static ContactExportToOutlookSettings GetCurrentUserContactExportToOutlookSettings(this IObjectSpace os)
        {
            if (os is null) return null;
            // Gives null when no user is logged in, because the first condition is false for every
            // record.
            return os.FirstOrDefault<ContactExportToOutlookSettings>(x => SecuritySystem.CurrentUserId != null && x.User == SecuritySystem.CurrentUserId);
        }

        public static void ShowOutlookContactFolder(this ContactExportToOutlookSettings settings)
        {
            MAPIFolder mapif = null;
            try
            {
                using var ol = new Application();
                // With no stored folder id, Outlook's default contacts folder is opened; otherwise
                // the folder is found by the stored entry id and store id.
                if (settings.FolderEntryId.IsEmpty()) mapif = ol.Session.GetDefaultFolder(OlDefaultFolders.olFolderContacts);
                else mapif = ol.Session.GetFolderFromID(settings.FolderEntryId, settings.FolderStoreId);
                ol.ActiveExplorer().SelectFolder(mapif);

                WinFormExtensions.TrySetOutlookApplicationFocus();
            }
            catch (Exception ex)
            {
                // Any failure, including a missing Outlook, reaches the user as this German
                // message.
                ex.ShowAndThrowUserFriendlyException("Der Outlook-Kontakteordner konnte nicht geöffnet werden. Bitte stellen Sie sicher, dass Outlook installiert und korrekt eingerichtet ist.");
            }
            finally { mapif?.Dispose(); }
        }

        public static void SelectOutlookContactFolder(this ContactExportToOutlookSettings settings)
        {
            MAPIFolder mapif = null;
            try
            {
                using var ol = new Application();
                WinFormExtensions.TrySetOutlookApplicationFocus();
                mapif = ol.Session.PickFolder();
                // If the dialog is cancelled or a folder holding other item types is picked, the
                // method returns and the settings stay as they were.
                if (mapif is null || mapif.DefaultItemType != OlItemType.olContactItem) return;
                // Both ids are stored because the folder is found again from the entry id together
                // with the store id; the path is kept for display.
                settings.FolderEntryId = mapif.EntryID;
                settings.FolderStoreId = mapif.StoreID;
                settings.OutlookContactFolderPath = mapif.FullFolderPath;
            }
            catch (Exception ex)
            {
                ex.ShowAndThrowUserFriendlyException("Der Outlook-Kontakteordner konnte nicht geöffnet werden. Bitte stellen Sie sicher, dass Outlook installiert und korrekt eingerichtet ist.");
            }
            finally { mapif?.Dispose(); }
        }
    }
}
