// Stand-in for DevExpress.Persistent.Base.General (scheduler, tree and notification contracts): only the members Elledex uses.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DevExpress.Persistent.Base.General
{
    /// <summary>A scheduler appointment.</summary>
    public partial interface IEvent
    {
        string Subject { get; set; }
        string Description { get; set; }
        DateTime StartOn { get; set; }
        DateTime EndOn { get; set; }
        bool AllDay { get; set; }
        string Location { get; set; }
        int Label { get; set; }
        int Status { get; set; }
        int Type { get; set; }
        string ResourceId { get; set; }
        object AppointmentId { get; }
    }

    /// <summary>A recurring scheduler appointment.</summary>
    public partial interface IRecurrentEvent : IEvent
    {
        string RecurrenceInfoXml { get; set; }
        IRecurrentEvent RecurrencePattern { get; set; }
    }

    /// <summary>A scheduler appointment that can remind its owner.</summary>
    public partial interface IReminderEvent : IEvent, ISupportNotifications
    {
        TimeSpan? RemindIn { get; set; }
        string ReminderInfoXml { get; set; }
    }

    /// <summary>A scheduler resource (a person, room...).</summary>
    public partial interface IResource
    {
        object Id { get; }
        string Caption { get; set; }
        int OleColor { get; }
    }

    /// <summary>A node of a tree shown by the tree list editors.</summary>
    public partial interface ITreeNode
    {
        string Name { get; }
        ITreeNode Parent { get; }
        IBindingList Children { get; }
    }

    /// <summary>A hierarchical category.</summary>
    public partial interface IHCategory : ITreeNode
    {
        new string Name { get; set; }
        new IHCategory Parent { get; set; }
    }

    /// <summary>A business object that raises notifications (reminders) at AlarmTime.</summary>
    public partial interface ISupportNotifications
    {
        DateTime? AlarmTime { get; set; }
        bool IsPostponed { get; set; }
        string NotificationMessage { get; }
        object UniqueId { get; }
    }
}
