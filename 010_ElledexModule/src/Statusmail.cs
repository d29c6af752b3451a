using DevExpress.XtraReports.UI;

namespace Elledex.Module;

/// <summary>
/// Predefined report "Statusmail" over tasks (registered in ElledexModule.GetModuleUpdaters); the
/// status mail of a task is rendered from the stored copy of this report.
/// The report's designed layout (its designer part) is not in the sources; the
/// report starts empty until the layout is restored or edited in the report designer.
/// </summary>
public class Statusmail : XtraReport
{
}
