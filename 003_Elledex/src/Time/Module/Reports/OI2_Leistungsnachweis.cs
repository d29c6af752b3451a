using DevExpress.XtraReports.UI;

namespace Elledex.Time.Module;

/// <summary>
/// Predefined time report (Leistungsnachweis) over appointments, registered by <see cref="TimeModule"/>'s
/// updater; its layout is designed in the report designer and stored with the report data.
/// </summary>
public class OI2_Leistungsnachweis : XtraReport
{
    public OI2_Leistungsnachweis()
    {
        Name = nameof(OI2_Leistungsnachweis);
        DisplayName = "OI2-Leistungsnachweis";
    }
}
