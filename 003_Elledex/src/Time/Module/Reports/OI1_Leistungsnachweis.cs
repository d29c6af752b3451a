using DevExpress.XtraReports.UI;

namespace Elledex.Time.Module;

/// <summary>
/// Predefined time report (Leistungsnachweis) over appointments, registered by <see cref="TimeModule"/>'s
/// updater; its layout is designed in the report designer and stored with the report data.
/// </summary>
public class OI1_Leistungsnachweis : XtraReport
{
    public OI1_Leistungsnachweis()
    {
        Name = nameof(OI1_Leistungsnachweis);
        DisplayName = "OI1-Leistungsnachweis";
    }
}
