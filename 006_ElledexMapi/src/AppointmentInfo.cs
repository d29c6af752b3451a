using NetOffice.OutlookApi;

namespace Elledex.Mapi
{
    /// <summary>
    /// An Outlook calendar folder: its ids and a display name (e.g. the folder path).
    /// </summary>
    public sealed record OutlookFolder
    {
        public string EntryID { get; set; }

        public string StoreID { get; set; }

        public string Name { get; set; }

        public override string ToString() => Name ?? string.Empty;
    }

    /// <summary>
    /// The data of an Outlook appointment, copied out of the COM object so it can be used after
    /// the item was released.
    /// </summary>
    public sealed class AppointmentInfo
    {
        public AppointmentInfo()
        {
        }

        /// <summary>Copies the values of the Outlook appointment; the item itself is not kept.</summary>
        public AppointmentInfo(AppointmentItem item)
        {
            ArgumentNullException.ThrowIfNull(item);
            EntryID = item.EntryID;
            Subject = item.Subject;
            Start = item.Start;
            End = item.End;
            Location = item.Location;
            AllDayEvent = item.AllDayEvent;
            // Kept as the number of Outlook's OlBusyStatus, so it can be cast back.
            BusyStatus = (int)item.BusyStatus;
            LastModificationTime = item.LastModificationTime;
        }

        public string EntryID { get; set; }

        public string Subject { get; set; }

        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        public string Location { get; set; }

        public bool AllDayEvent { get; set; }

        /// <summary>Outlook's OlBusyStatus as number (0 free, 1 tentative, 2 busy, 3 out of office, 4 working elsewhere).</summary>
        public int BusyStatus { get; set; }

        public DateTime LastModificationTime { get; set; }

        public override string ToString() => Subject ?? string.Empty;
    }
}
