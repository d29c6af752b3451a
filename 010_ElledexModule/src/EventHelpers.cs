/*
 * Provides two helpers for calendar events. BlockedEventWrapper snapshots an event's timing,
 * resource and appointment id and shows them behind a fixed subject with empty text fields, so a
 * slot can appear occupied without its details. EventElledexHelper listens to an Event's Changed
 * notifications and keeps StartOn, EndOn and Duration consistent and ResourceId in step with User.
 * A flag makes it ignore the change events raised by its own writes.
 */
using DevExpress.Persistent.BaseImpl;
using DevExpress.Persistent.Base.General;
using System.Reflection;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Extensions;
using DevExpress.Xpo;

namespace Elledex.Module;

/// <summary>
/// Values are copied once in the constructor, so later edits to the original event do not show
/// through the wrapper.
/// </summary>
public class BlockedEventWrapper : IEvent
{
    private readonly DateTime startOn;
    private readonly DateTime endOn;
    private readonly bool allDay;
    private readonly string resourceId;
    private readonly object appointmentId;

    public BlockedEventWrapper(IEvent original)
    {
        startOn = original.StartOn;
        endOn = original.EndOn;
        allDay = original.AllDay;
        resourceId = original.ResourceId;
        appointmentId = original.AppointmentId;
    }

    public string Subject
    {
        get { return "Geblockt"; }
        set { } // Read-only
    }

    public string Description
    {
        get { return string.Empty; }
        set { } // Read-only
    }

    public DateTime StartOn
    {
        get { return startOn; }
        set { } // Read-only
    }

    public DateTime EndOn
    {
        get { return endOn; }
        set { } // Read-only
    }

    public bool AllDay
    {
        get { return allDay; }
        set { } // Read-only
    }

    public string Location
    {
        get { return string.Empty; }
        set { } // Read-only
    }

    /// <summary>
    /// Label, Status and Type always report 0, whatever the original event held.
    /// </summary>
    public int Label
    {
        get { return 0; }
        set { } // Read-only
    }

    public int Status
    {
        get { return 0; }
        set { } // Read-only
    }

    public int Type
    {
        get { return 0; }
        set { } // Read-only
    }

    public string ResourceId
    {
        get { return resourceId; }
        set { } // Read-only
    }

    public object AppointmentId => appointmentId;
}
public class EventElledexHelper
{
    /// <summary>
    /// Blocks re-entry: while it is true, notifications raised by the helper's own property writes
    /// are ignored. One flag serves every event attached to the same helper instance.
    /// </summary>
    private bool changingProperty;
    public void Attach(Event evt)
    {
        evt.Changed += (s, e) => OnEventChanged(evt, e);
    }

    private void OnEventChanged(Event evt, ObjectChangeEventArgs e)
    {
        if (e.Reason == ObjectChangeReason.PropertyChanged && !changingProperty)
        {
            string propertyName = e.PropertyName.IfEmpty("");

            if (propertyName.Equals("StartOn"))
            {
                // The properties are looked up by name on the runtime type, and if any of the
                // three is missing the change is ignored.
                PropertyInfo startOnProp = evt.GetType().GetProperty("StartOn");
                PropertyInfo endOnProp = evt.GetType().GetProperty("EndOn");
                PropertyInfo durationProp = evt.GetType().GetProperty("Duration");

                if (startOnProp != null && endOnProp != null && durationProp != null)
                {
                    changingProperty = true;
                    DateTime startOn = (DateTime)startOnProp.GetValue(evt)!;
                    TimeSpan duration = (TimeSpan)durationProp.GetValue(evt)!;
                    // Moving the start keeps the duration: StartOn 09:00 with Duration 1:00 gives
                    // EndOn 10:00.
                    endOnProp.SetValue(evt, startOn.Add(duration));
                    changingProperty = false;
                }
            }
            else if (propertyName.Equals("EndOn"))
            {
                PropertyInfo startOnProp = evt.GetType().GetProperty("StartOn");
                PropertyInfo endOnProp = evt.GetType().GetProperty("EndOn");
                PropertyInfo durationProp = evt.GetType().GetProperty("Duration");

                if (startOnProp != null && endOnProp != null && durationProp != null)
                {
                    changingProperty = true;
                    DateTime startOn = (DateTime)startOnProp.GetValue(evt)!;
                    DateTime endOn = (DateTime)endOnProp.GetValue(evt)!;
                    // Moving the end keeps the start and recomputes the duration: StartOn 09:00
                    // and EndOn 11:30 give Duration 2:30.
                    durationProp.SetValue(evt, endOn.Subtract(startOn));
                    changingProperty = false;
                }
            }
            else if (propertyName.Equals("User"))
            {
                if (evt.GetType().GetProperty("User") != null)
                {
                    changingProperty = true;
                    UpdateResourceId(evt);
                    changingProperty = false;
                }
            }
        }
    }

    private void UpdateResourceId(Event evt)
    {
        PropertyInfo userProp = evt.GetType().GetProperty("User");
        if (userProp == null) return;

        ApplicationUser? user = userProp.GetValue(evt) as ApplicationUser;
        // ResourceId is derived from the current User through ToResourceIdString.
        evt.ResourceId = user.ToResourceIdString();
    }
}
