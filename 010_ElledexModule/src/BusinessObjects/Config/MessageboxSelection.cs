using DevExpress.ExpressApp.DC;

namespace Elledex.Module.BusinessObjects.Config;

/// <summary>
/// Answer to a yes/no question that can be preset in the configuration (e.g.
/// GlobalConfig.DeleteFileIfEntryDeleted): ask each time, or always yes / always no.
/// </summary>
public enum MessageboxSelection
{
    [XafDisplayName("Nachfragen")]
    Ask = 0,
    [XafDisplayName("Ja")]
    Yes = 1,
    [XafDisplayName("Nein")]
    No = 2,
}
