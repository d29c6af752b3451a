/*
 * Holds a time booking together with the rates and totals used to bill it. Choosing a contact
 * copies that contact's travel rates, discount and, when no activity is set yet, its default
 * activity. Choosing an activity copies that activity's cost rates and name into snapshot fields.
 * A chain of criteria aliases builds on these values: effective minutes, travel cost, effective
 * hourly rate, effective cost and total cost. InitTimer, which goes through SetTask, prepares a
 * new booking that starts at the current minute.
 */
using DevExpress.ExpressApp.ConditionalAppearance;
using DevExpress.ExpressApp.DC;
using DevExpress.Persistent.BaseImpl;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Office;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.Persistent.Base;
using DevExpress.Printing;
using DevExpress.Xpo;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Attributes;





namespace Elledex.Module.BusinessObjects;

/// <summary>
/// The duration is shown in orange from eight hours up to just under one day, and in red from one
/// full day upward.
/// </summary>
[DefaultClassOptions]
[XafDisplayName("Termin")]
[CreatableItem(false)]
[NavigationItem(false)]
[DefaultListViewOptions(MasterDetailMode.ListViewOnly, false, NewItemRowPosition.None)]
[ListViewFindPanel(true)]
[ListViewAutoFilterRow(true)]
[MapInheritance(MapInheritanceType.ParentTable)]
[Appearance("Over8h", AppearanceItemType="ViewItem", TargetItems="Duration", Criteria="[Duration] >= #0.08:00:00# and [Duration] < #1.00:00:00#", Context="Any", FontColor="Orange")]
[Appearance("OverOneDay", AppearanceItemType="ViewItem", TargetItems="Duration", Criteria="[Duration] >= #1.00:00:00#", Context="Any", FontColor="Red")]
public class Appointment : Event
{
    /// <summary>
    /// Holds the identifier of a separate detail view for timer bookings, so that other code can
    /// refer to it by this constant.
    /// </summary>
    public const string Timer_DetailView = "Appointment_Timer_DetailView";

    private decimal _billingInfoActivityCostRate;
    private decimal _billingInfoActivityCostRateIntern;
    private string? _billingInfoActivityName;
    private decimal _billingInfoTravelCostPerDistance;
    private decimal _billingInfoTravelCostPerHour;
    private int _billingInfoTravelDistance;
    private TimeSpan _billingInfoTravelTime;
    private double _discount;
    private bool _isInternal;
    private string? _expensesText;
    private decimal _expenses;
    private string? _billingText;
    private Activity? _activity;
    private TimeSpan _billingDifference;
    /// <summary>
    /// The backing field is mapped to its own column of up to 200 characters, and the public
    /// property of the same name is computed from it.
    /// </summary>
    [Persistent("BillingSubject")]
    [Size(200)]
    private string? _billingSubject;
    private ApplicationUser? _user;
    private Task? _task;
    private Contact? _contact;
    private TimeSpan _duration;
    private AppointmentBillingStatus? _billingStatus;
    private string? _invoiceAPI;

    private readonly EventElledexHelper helper = new();

    public Appointment(Session session) : base(session) 
    {
        
        helper.Attach(this);
    }

    /// <summary>
    /// Falls back to the event subject while no billing subject of its own is stored. For example,
    /// with Subject "Setup" and an empty stored value the result is "Setup", and once a value is
    /// stored that value wins.
    /// </summary>
    [PersistentAlias("Iif(Not IsNullOrEmpty(Subject ) and IsNullOrEmpty(_billingSubject), Subject , _billingSubject)")]
	[XafDisplayName("Abrechnungsbetreff")]
    [ImmediatePostData]
    [SpellCheck(SpellCheckViews.DetailView)]
	public string BillingSubject
    {
        get
        {
            // The cast uses 'as', so the getter yields null rather than throwing when the alias
            // evaluates to null.
            return EvaluateAlias(nameof(BillingSubject)) as string;
        }

        set
        {
            // The extra notification under the field's name is raised only when the stored value
            // actually changed.
            if (SetPropertyValue(nameof(BillingSubject), ref _billingSubject, value)) 
            { 
                OnChanged(nameof(_billingSubject));
            }   
        }
    }



    [XafDisplayName("Abrechnungsstatus")]
    [ImmediatePostData()]
    public AppointmentBillingStatus? BillingStatus
    {
        get => _billingStatus;
        set => SetPropertyValue(nameof(BillingStatus), ref _billingStatus, value);
    }


    [ModelDefault("DisplayFormat", "HH:mm")]
    [ModelDefault("EditMask", "HH:mm")]
    [ModelDefault("EditMaskType", "DateTime")]
    [XafDisplayName("Dauer")]
    [ImmediatePostData]
    public TimeSpan Duration
    {
        get => _duration;
        set
        {
            var oldValue = _duration;
            SetPropertyValue(nameof(Duration), ref _duration, value);
            // The end time follows the duration only on user edits, never while loading or saving,
            // so a stored end time survives a reload.
            if (!IsLoading && !IsSaving && oldValue != value)
            { 
                EndOn = StartOn.Add(value);
            }
        }
    }

    [XafDisplayName("Differenz")]
    [ImmediatePostData]
    [ModelDefault("DisplayFormat", "HH:mm")]
    [ModelDefault("EditMask", "HH:mm")]
    [ModelDefault("EditMaskType", "DateTime")]
    public TimeSpan BillingDifference
    {
        get => _billingDifference;
        set
        {
            SetPropertyValue(nameof(BillingDifference), ref _billingDifference, value);
        }
    }

    /// <summary>
    /// Converts the difference to minutes by adding it to the start and counting minutes, for
    /// example 0:45 gives 45.
    /// </summary>
    [PersistentAlias("DateDiffMinute(StartOn, (StartOn + BillingDifference))")]
    [XafDisplayName("Differenz Minuten")]
    [VisibleInDetailView(false)]
    public int BillingDifferenceMinutes
    {
        get
        {
            return (int)EvaluateAlias(nameof(BillingDifferenceMinutes));
        }
    }

    [PersistentAlias("DateDiffMinute(StartOn , EndOn )")]
    [XafDisplayName("Dauer Minuten")]
    [VisibleInDetailView(false)]
    public int DurationMinutes
    {
        get
        {
            return (int)EvaluateAlias(nameof(DurationMinutes));
        }
    }

    [PersistentAlias("ToDouble(DurationMinutes) / ToDouble(60)")]
    [XafDisplayName("Dauer h")]
    [VisibleInDetailView(false)]
    [ModelDefault("DisplayFormat", "{0:n2}")]
    public double DurationHours
    {
        get
        { 
            return (double)EvaluateAlias(nameof(DurationHours)); 
        }
    }


    [XafDisplayName("Intern")]
    [ImmediatePostData]
    public bool IsInternal
    {
        get => _isInternal;
        set => SetPropertyValue(nameof(IsInternal), ref _isInternal, value);
    }

    [XafDisplayName("Tätigkeit")]
    [ImmediatePostData]
    [LookupEditorMode(LookupEditorMode.AllItems)]
    public Activity? Activity
    {
        get => _activity;
        set
        {
            SetPropertyValue(nameof(Activity), ref _activity, value);
            // These copies are taken only on interactive changes, so a saved booking keeps the
            // rates that were valid when the activity was chosen. Clearing the activity resets the
            // rates to 0 and the name to null.
            if(!IsLoading && !IsSaving)
            {
                BillingInfoActivityCostRate = value?.CostRate ?? 0;
                BillingInfoActivityCostRateIntern = value?.CostRateIntern ?? 0;
                BillingInfoActivityName = value?.Name;
            }

        }
    }

    [XafDisplayName("Kontakt")]
    [ImmediatePostData]
    [LookupEditorMode(LookupEditorMode.AllItemsWithSearch)]
    public Contact? Contact
    {
        get => _contact;
        set
        {
            SetPropertyValue(nameof(Contact), ref _contact, value);
            // The snapshot copy is skipped during load and save so stored travel data and discount
            // are not replaced by the contact's current values.
            if (!IsLoading && !IsSaving) 
            {
                BillingInfoTravelCostPerDistance = value?.BillingInfoTravelCostPerDistance ?? 0; 
                BillingInfoTravelCostPerHour = value?.BillingInfoTravelCostPerHour ?? 0;
                BillingInfoTravelDistance = value?.BillingInfoTravelDistance ?? 0;
                BillingInfoTravelTime = value?.BillingInfoTravelTime ?? new TimeSpan();
                Discount = value?.BillingInfoDiscount ?? 0;
                // An activity chosen earlier is kept. Otherwise the contact's default activity is
                // assigned, and that assignment runs the activity setter, which copies its rates
                // in turn.
                if (Activity is null) 
                {
                    var activity = value?.BillingInfoActivity;
                    Activity = activity;
                }
            }
        }
    }


    [XafDisplayName("Vorgang")]
    [ImmediatePostData]
    [LookupEditorMode(LookupEditorMode.AllItemsWithSearch)]
    public Task? Task
    {
        get => _task;
        set => SetPropertyValue(nameof(Task), ref _task, value);
    }

    [XafDisplayName("Zuständig")]
    [ImmediatePostData]
    [LookupEditorMode(LookupEditorMode.AllItemsWithSearch)]
    public ApplicationUser? User
    {
        get => _user;
        set => SetPropertyValue(nameof(User), ref _user, value);
    }

    [Size(-1)]
    [XafDisplayName("Abrechnungstext")]
    [ImmediatePostData]
    [SpellCheck(SpellCheckViews.DetailView)]
    public string? BillingText
    {
        get => _billingText;
        set
        {
            SetPropertyValue(nameof(BillingText), ref _billingText, value);
        }
    }

    [XafDisplayName("Spesen")]
    [ImmediatePostData]
    public decimal Expenses
    {
        get => _expenses;
        set => SetPropertyValue(nameof(Expenses), ref _expenses, value);
    }

    [Size(-1)]
    [XafDisplayName("Spesen Beschreibung")]
    [ImmediatePostData]
    public string? ExpensesText
    {
        get => _expensesText;
        set => SetPropertyValue(nameof(ExpensesText), ref _expensesText, value);
    }

    [XafDisplayName("Kostensatz")]
    [ImmediatePostData]
    public decimal BillingInfoActivityCostRate
    {
        get => _billingInfoActivityCostRate;
        set => SetPropertyValue(nameof(BillingInfoActivityCostRate), ref _billingInfoActivityCostRate, value);
    }

    [XafDisplayName("Kostensatz intern")]
    public decimal BillingInfoActivityCostRateIntern
    {
        get => _billingInfoActivityCostRateIntern;
        set => SetPropertyValue(nameof(BillingInfoActivityCostRateIntern), ref _billingInfoActivityCostRateIntern, value);
    }

    [ImmediatePostData]
    public string? BillingInfoActivityName
    {
        get => _billingInfoActivityName;
        set => SetPropertyValue(nameof(BillingInfoActivityName), ref _billingInfoActivityName, value);
    }

    [XafDisplayName("Rabatt")]
    [ImmediatePostData]
    [ModelDefault("DisplayFormat", "{0:n1} %")]
    [ModelDefault("EditMask", "P1")]
    public double Discount
    {
        get => _discount;
        set => SetPropertyValue(nameof(Discount), ref _discount, value);
    }

    [XafDisplayName("Fahrzeit")]
    [ImmediatePostData]
    [ModelDefault("DisplayFormat", "HH:mm")]
    [ModelDefault("EditMask", "HH:mm")]
    [ModelDefault("EditMaskType", "DateTime")]
    public TimeSpan BillingInfoTravelTime
    {
        get => _billingInfoTravelTime;
        set => SetPropertyValue(nameof(BillingInfoTravelTime), ref _billingInfoTravelTime, value);
    }

    [XafDisplayName("Entfernung km")]
    [ImmediatePostData]
    public int BillingInfoTravelDistance
    {
        get => _billingInfoTravelDistance;
        set => SetPropertyValue(nameof(BillingInfoTravelDistance), ref _billingInfoTravelDistance, value);
    }

    [XafDisplayName("Fk/h")]
    [ImmediatePostData]
    public decimal BillingInfoTravelCostPerHour
    {
        get => _billingInfoTravelCostPerHour;
        set => SetPropertyValue(nameof(BillingInfoTravelCostPerHour), ref _billingInfoTravelCostPerHour, value);
    }

    [XafDisplayName("Fk/km")]
    [ImmediatePostData]
    public decimal BillingInfoTravelCostPerDistance
    {
        get => _billingInfoTravelCostPerDistance;
        set => SetPropertyValue(nameof(BillingInfoTravelCostPerDistance), ref _billingInfoTravelCostPerDistance, value);
    }

    /// <summary>
    /// The effective minutes are the duration minus the billing difference, for example 120 − 30 =
    /// 90.
    /// </summary>
    [PersistentAlias("[DurationMinutes] - Iif([BillingDifferenceMinutes] Is Null, 0, [BillingDifferenceMinutes])")]
    [VisibleInDetailView(false)]
    [VisibleInListView(false)]
    [XafDisplayName("Dauer Minuten (effektiv)")]
    public int DauerEffektiv
    { 
        get { return (int)EvaluateAlias("DauerEffektiv"); }
    }

    [PersistentAlias("DateDiffMinute(StartOn, (StartOn + BillingInfoTravelTime))")]
    [VisibleInDetailView(false)]
    [VisibleInListView(false)]
    [XafDisplayName("Fahrzeit Minuten")]
    public int BillingInfoTravelTimeMinutes
    { 
        get { return (int)EvaluateAlias("BillingInfoTravelTimeMinutes"); }
    }

    /// <summary>
    /// Internal bookings cost nothing. Otherwise the travel cost is the hourly rate per minute
    /// times the travel minutes, plus distance times the rate per km, with any non-positive factor
    /// counted as 0. For example, 60 per hour, 30 minutes, 20 km at 0.5 gives 30 + 10 = 40.
    /// </summary>
    [PersistentAlias("ToDouble(Iif([IsInternal],0, Iif([BillingInfoTravelCostPerHour] > 0, [BillingInfoTravelCostPerHour] / 60, 0) * Iif([BillingInfoTravelTimeMinutes] > 0, [BillingInfoTravelTimeMinutes], 0) + Iif([BillingInfoTravelDistance] > 0, [BillingInfoTravelDistance], 0) * Iif([BillingInfoTravelCostPerDistance] > 0, [BillingInfoTravelCostPerDistance], 0)))")]
    [ModelDefault("DisplayFormat", "c")]
    [ModelDefault("EditMask", "c")]
    [XafDisplayName("Fahrtkosten")]
    public double Fahrtkosten
    { 
        get { return (double)EvaluateAlias("Fahrtkosten"); }
    }

    /// <summary>
    /// Reads the activity's current CostRate rather than the copied snapshot field and reduces it
    /// by Discount percent. A non-positive rate counts as 0. For example, a rate of 100 with a
    /// discount of 10 gives 90.
    /// </summary>
    [PersistentAlias("Iif([Activity.CostRate] > 0, [Activity.CostRate], 0) + Iif([Activity.CostRate] > 0, [Activity.CostRate], 0) * Iif([Discount] Is Null, 0, ([Discount] / 100)) * -1")]
    [VisibleInDetailView(false)]
    [VisibleInListView(false)]
    [ModelDefault("DisplayFormat", "c")]
    [ModelDefault("EditMask", "c")]
    [XafDisplayName("Kostensatz (effektiv)")]
    public double KSEffektiv
    { 
        get { return (double)EvaluateAlias("KSEffektiv"); }
    }

    /// <summary>
    /// Turns the hourly rate into a per-minute rate and applies it to the effective minutes, for
    /// example 90 / 60 × 120 = 180.
    /// </summary>
    [PersistentAlias("KSEffektiv / 60 *  ToDouble([DauerEffektiv])")]
    [VisibleInDetailView(false)]
    [VisibleInListView(false)]
    [ModelDefault("DisplayFormat", "c")]
    [ModelDefault("EditMask", "c")]
    [XafDisplayName("Kosten (effektiv)")]
    public double KostenEffektiv
    { 
        get { return (double)EvaluateAlias("KostenEffektiv"); }
    }

    /// <summary>
    /// Adds the effective cost, the expenses and the travel cost, for example 180 + 15 + 40 = 235.
    /// </summary>
    [PersistentAlias("[KostenEffektiv] + Iif([Expenses] Is Null, 0, [Expenses]) + [Fahrtkosten]")]
    [XafDisplayName("Kosten gesamt")]
    [ModelDefault("DisplayFormat", "c")]
    [ModelDefault("EditMask", "c")]
    public double KostenGesamt
    { 
        get { return (double)EvaluateAlias("KostenGesamt"); }
    }

    public void SetTask(Task task)
    {
        // When task.IsNull() reports true, nothing is assigned. Otherwise the contact assignment
        // runs the contact setter, which copies billing data and possibly a default activity.
        if(task.IsNull()) return;
        Task = task;
        Contact = task.Contact;
        Subject = task.Subject;
    }

    public void InitTimer(Task task, Elledex.Module.BusinessObjects.MasterData.ApplicationUser user)
    {
        SetTask(task);
        // Truncates the current time to whole minutes, for example 14:37:45 becomes 14:37, so the
        // booking starts on a minute boundary.
        StartOn = DateTime.Now.Date.AddMinutes((int)DateTime.Now.TimeOfDay.TotalMinutes);
        // The booking starts with zero length, and its end time is set later.
        EndOn = StartOn;
        BillingStatus = AppointmentBillingStatus.Open;
        // Marking the booking internal makes the travel cost alias evaluate to 0.
        IsInternal = true;
        User = user;
    }

    public string GetTimerText() 
    { 
        // Builds two labelled blocks, the billing subject and, after a blank line, the billing
        // text on its own line.
        return $"Abrechnungsbetreff: {BillingSubject}{Environment.NewLine}{Environment.NewLine}Abrechnungsbeschreibung:{Environment.NewLine}{BillingText}"; 
    }

    [Size(100)]
    [XafDisplayName("Rechnungssoftware")]
    [ImmediatePostData]
    public string? InvoiceAPI
    {
        get => _invoiceAPI;
        set => SetPropertyValue(nameof(InvoiceAPI), ref _invoiceAPI, value);
    }
}
