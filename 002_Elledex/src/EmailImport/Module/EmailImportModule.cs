using DevExpress.ExpressApp;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Win.Controllers;

namespace EmailImport.Module;

/// <summary>
/// Licensed module (licence switch "ModulImport") for importing e-mails into tasks: the import
/// profiles with their field mappings and the import controllers. The import service itself is
/// registered by the application builder together with this module.
/// </summary>
public sealed class EmailImportModule : ModuleBase, ILicModule
{
    public EmailImportModule()
    {
        RequiredModuleTypes.Add(typeof(DevExpress.ExpressApp.SystemModule.SystemModule));
        // The import works on the task and contact types and the Windows Forms main window.
        RequiredModuleTypes.Add(typeof(Elledex.Module.Win.ElledexWindowsFormsModule));
    }

    public string LicModuleName => "ModulImport";

    protected override IEnumerable<Type> GetDeclaredExportedTypes()
    {
        return new[] { typeof(ImportProfile), typeof(MappingtItem) };
    }

    protected override IEnumerable<Type> GetDeclaredControllerTypes()
    {
        return new[]
        {
            typeof(EMailImportMainWindowController),
            typeof(EMailImportWorkerController),
            typeof(ImportProfileListViewController),
            typeof(TaskEmailImportController),
        };
    }
}
