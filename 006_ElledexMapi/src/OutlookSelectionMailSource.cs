/*
 * Reads the mails selected in Outlook's active explorer as MailItem objects and can filter out
 * those that lie in the deleted items folder. GetMailsAsync leaves the reading to
 * OutlookExtensions. When SkipDeleted is set, it asks Outlook for each mail's parent folder by
 * EntryID and drops the mails found in Deleted Items after removing their temp files.
 * SingleItemList is a separate fixed one-element read-only list.
 */
using System.Threading.Tasks;
using Elledex.Mail;
using NetOffice.OutlookApi;
using NetOffice.OutlookApi.Enums;
using OlMailItem = NetOffice.OutlookApi.MailItem;
using Elledex.Mapi.Internal;

namespace Elledex.Mapi
{
    /// <summary>
    /// A read-only list with exactly one item.
    /// </summary>
    public sealed class SingleItemList<T> : IReadOnlyList<T>
    {
        private readonly T _item;

        public SingleItemList(T item)
        {
            _item = item;
        }

        /// <summary>
        /// Only index 0 is valid; any other index throws, even though Count is always 1.
        /// </summary>
        public T this[int index] => index == 0 ? _item : throw new ArgumentOutOfRangeException(nameof(index));

        public int Count => 1;

        public IEnumerator<T> GetEnumerator()
        {
            yield return _item;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Mail-Quelle: die in Outlooks aktivem Explorer markierten E-Mails.</summary>
    public sealed class OutlookSelectionMailSource : IMailSource
    {
        public OutlookSelectionMailSource(bool noClearSelection = false)
        {
            NoClearSelection = noClearSelection;
        }

        /// <summary>Keeps the selection in Outlook after reading.</summary>
        public bool NoClearSelection { get; }

        /// <summary>
        /// Reads the selected mails and meeting items. With SkipDeleted, mails that lie in the
        /// deleted items folder are left out (their temp files are discarded); with
        /// CleanupOutlookAfterRead the released Outlook objects are collected right away.
        /// </summary>
        public async Task<IReadOnlyList<MailItem>> GetMailsAsync(MailReadOptions options, CancellationToken cancellationToken = default)
        {
            options ??= MailReadOptions.Default;
            cancellationToken.ThrowIfCancellationRequested();
            // Cancellation is checked only before this call; the read itself gets no token and
            // runs to its end.
            var mails = await OutlookExtensions.GetMailItemListFromSelectionAsync(options.ExtractAttachments, NoClearSelection, options.FillBody).ConfigureAwait(false);
            if (options.SkipDeleted && mails.Count > 0)
            {
                // The folder lookup runs on the thread pool; the token only keeps it from
                // starting.
                var deleted = await Task.Run(() => GetEntryIdsInDeletedItems(mails), cancellationToken).ConfigureAwait(false);
                // ToList takes a snapshot, because removing from the list while enumerating it
                // would throw.
                foreach (var mail in mails.Where(m => deleted.Contains(m.EntryID)).ToList())
                {
                    // The temp files are deleted before the mail is dropped, since no caller
                    // receives it afterwards to clean them up.
                    mail.DiscardOwnedTempFiles();
                    mails.Remove(mail);
                }
            }
            if (options.CleanupOutlookAfterRead)
            {
                // Forces a collection and runs pending finalizers so that the released COM
                // wrappers give up their Outlook references now rather than at some later
                // collection.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            return mails;
        }

        private static HashSet<string> GetEntryIdsInDeletedItems(IEnumerable<MailItem> mails)
        {
            // EntryIDs are compared exactly, character by character.
            var result = new HashSet<string>(StringComparer.Ordinal);
            using var app = new Application();
            using var deletedFolder = app.Session.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems);
            var deletedFolderId = deletedFolder?.EntryID;
            // Without the deleted items folder's id, nothing counts as deleted and every mail is
            // kept.
            if (deletedFolderId == null) return result;
            foreach (var mail in mails.Where(m => !string.IsNullOrEmpty(m.EntryID)))
            {
                try
                {
                    // Items that are not mail items, such as meeting items, give null here and are
                    // therefore never counted as deleted.
                    using var item = app.Session.GetItemFromID(mail.EntryID) as OlMailItem;
                    using var parent = item?.Parent as MAPIFolder;
                    if (parent?.EntryID == deletedFolderId)
                    {
                        result.Add(mail.EntryID);
                    }
                }
                catch (Exception ex)
                {
                    // A failed lookup is logged and that mail is kept rather than dropped.
                    ex.Save("Prüfen, ob die E-Mail gelöscht ist");
                }
            }
            return result;
        }
    }
}
