/*
 * Registers the contact import feature with the XAF application. It requires the system module and
 * contributes only ImportContactsController. It adds no regular or exported types and no database
 * updaters, and it extends type metadata for calculated persistent aliases.
 */
using System;
using System.Collections.Generic;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Updating;
using DevExpress.ExpressApp.Xpo;
using Elledex.ContactImport.Module.Controllers;

namespace Elledex.ContactImport.Module;

// For more typical usage scenarios, be sure to check out https://docs.devexpress.com/eXpressAppFramework/DevExpress.ExpressApp.ModuleBase.
public sealed class ContactImporterModule : ModuleBase
{
    public ContactImporterModule()
    {
        RequiredModuleTypes.Add(typeof(DevExpress.ExpressApp.SystemModule.SystemModule));
    }

    ///<inheritdoc />
    protected override IEnumerable<Type> GetRegularTypes()
    {
        return Type.EmptyTypes;
    }

    protected override IEnumerable<Type> GetDeclaredExportedTypes()
    {
        return Type.EmptyTypes;
    }

    protected override IEnumerable<Type> GetDeclaredControllerTypes()
    {
        // The import action and its hourly timer reach the application only through this
        // controller.
        return new[] { typeof(ImportContactsController) };
    }

    public override IEnumerable<ModuleUpdater> GetModuleUpdaters(IObjectSpace objectSpace, Version versionFromDB)
    {
        // No updater runs for this module, whatever database version is stored.
        return ModuleUpdater.EmptyModuleUpdaters;
    }

    public override void Setup(XafApplication application)
    {
        base.Setup(application);
    }

    public override void CustomizeTypesInfo(ITypesInfo typesInfo)
    {
        base.CustomizeTypesInfo(typesInfo);
        CalculatedPersistentAliasHelper.CustomizeTypesInfo(typesInfo);
    }
}
