// Stand-in for DevExpress WinForms-library namespaces that Elledex imports (using directives) but whose types it does not use.
// An empty namespace is not emitted into the assembly, so each holds an internal marker type.

namespace DevExpress.Docs { internal static partial class NamespaceMarker { } }
namespace DevExpress.Map.Drawing { internal static partial class NamespaceMarker { } }
namespace DevExpress.Printing { internal static partial class NamespaceMarker { } }
namespace DevExpress.RichEdit.Export.OpenXml { internal static partial class NamespaceMarker { } }
namespace DevExpress.Utils.CommonDialogs { internal static partial class NamespaceMarker { } }
namespace DevExpress.Utils.Design { internal static partial class NamespaceMarker { } }
namespace DevExpress.Utils.Drawing { internal static partial class NamespaceMarker { } }
namespace DevExpress.Utils.Html { internal static partial class NamespaceMarker { } }
namespace DevExpress.Utils.Html.Internal { internal static partial class NamespaceMarker { } }
namespace DevExpress.Utils.Serializing { internal static partial class NamespaceMarker { } }
namespace DevExpress.XtraExport.Implementation { internal static partial class NamespaceMarker { } }
namespace DevExpress.XtraGrid.Editors { internal static partial class NamespaceMarker { } }
namespace DevExpress.XtraGrid.Views.Layout { internal static partial class NamespaceMarker { } }
namespace DevExpress.XtraReports.Native.Parameters { internal static partial class NamespaceMarker { } }
namespace DevExpress.XtraReports.Templates { internal static partial class NamespaceMarker { } }
namespace DevExpress.XtraRichEdit.Export { internal static partial class NamespaceMarker { } }
namespace DevExpress.XtraRichEdit.Import.OpenXml { internal static partial class NamespaceMarker { } }
namespace DevExpress.XtraRichEdit.Menu { internal static partial class NamespaceMarker { } }
namespace DevExpress.XtraRichEdit.Model { internal static partial class NamespaceMarker { } }
namespace DevExpress.XtraRichEdit.Services { internal static partial class NamespaceMarker { } }
namespace DevExpress.XtraScheduler.Native { internal static partial class NamespaceMarker { } }
