/*
 * Module updater for the framework's database update; both overrides only call the base
 * implementation, so this module applies no data or schema changes of its own.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Updating;

namespace Elledex.Phone.Module.Win.DatabaseUpdate;

/// <summary>
/// Database updater of the <b>Elledex.Phone.Module.Win</b> module.
/// </summary>
public class Updater : ModuleUpdater
{
    public Updater(IObjectSpace objectSpace, Version currentDBVersion)
        : base(objectSpace, currentDBVersion) { }

    public override void UpdateDatabaseAfterUpdateSchema()
    {
        base.UpdateDatabaseAfterUpdateSchema();
    }

    public override void UpdateDatabaseBeforeUpdateSchema()
    {
        base.UpdateDatabaseBeforeUpdateSchema();
    }
}
