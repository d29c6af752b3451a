using DevExpress.ExpressApp.DC;

namespace Elledex.Module.BusinessObjects;

/// <summary>
/// Priority of a task; new tasks start with Normal.
/// </summary>
public enum Importance
{
    [XafDisplayName("Niedrig")]
    Low = 0,
    [XafDisplayName("Normal")]
    Normal = 1,
    [XafDisplayName("Hoch")]
    High = 2,
}
