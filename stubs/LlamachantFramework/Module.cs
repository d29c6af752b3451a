// Stand-in for the Llamachant XAF extension library (LlamachantFramework.Module, .Module.Win, .Module.Attributes,
// Llamachant.ExpressApp.Module): only the types Elledex uses.
using System;
using DevExpress.ExpressApp;

namespace LlamachantFramework.Module
{
    /// <summary>The platform-independent Llamachant module that Elledex lists in its required modules.</summary>
    public sealed partial class LlamachantFrameworkModule : ModuleBase
    {
    }
}

namespace LlamachantFramework.Module.Win
{
    /// <summary>The Windows Forms Llamachant module that Elledex lists in its required modules.</summary>
    public sealed partial class LlamachantFrameworkModuleWin : ModuleBase
    {
        public LlamachantFrameworkModuleWin()
        {
            RequiredModuleTypes.Add(typeof(LlamachantFramework.Module.LlamachantFrameworkModule));
        }
    }
}

namespace LlamachantFramework.Module.Attributes
{
    /// <summary>Marks a business class that has exactly one record (a settings object).</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed partial class SingletonBOAttribute : Attribute
    {
    }
}

namespace Llamachant.ExpressApp.Module
{
    /// <summary>Llamachant.ExpressApp.Module: Elledex imports this namespace but uses none of its members.</summary>
    public static partial class LlamachantExpressAppModule
    {
    }
}
