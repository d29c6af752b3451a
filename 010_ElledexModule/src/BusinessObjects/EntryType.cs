using DevExpress.ExpressApp.DC;

namespace Elledex.Module.BusinessObjects;

/// <summary>
/// Kind of a task entry. TaskEntry's Type alias fixes Email = 1, Post = 3, PhoneCall = 4,
/// Task = 5 and Appointment = 6 (Task's last-appointment alias filters on 6).
/// </summary>
public enum EntryType
{
    [XafDisplayName("Text")]
    Text = 0,
    [XafDisplayName("E-Mail")]
    Email = 1,
    [XafDisplayName("Dokument")]
    Document = 2,
    [XafDisplayName("Post")]
    Post = 3,
    [XafDisplayName("Telefonat")]
    PhoneCall = 4,
    [XafDisplayName("Vorgang")]
    Task = 5,
    [XafDisplayName("Termin")]
    Appointment = 6,
    [XafDisplayName("Word")]
    Word = 7,
    [XafDisplayName("Excel")]
    Excel = 8,
    [XafDisplayName("PDF")]
    Pdf = 9,
    [XafDisplayName("Diktat")]
    Recorder = 10,
}
