using DevExpress.ExpressApp.DC;

namespace Elledex.Module.BusinessObjects;

/// <summary>
/// Status of a task. Completed must stay 2: criteria such as "Status &lt;&gt; 2" depend on it.
/// </summary>
public enum TaskStatus
{
    [XafDisplayName("Nicht begonnen")]
    NotStarted = 0,
    [XafDisplayName("In Bearbeitung")]
    InProgress = 1,
    [XafDisplayName("Erledigt")]
    Completed = 2,
}
