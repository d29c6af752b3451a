/*
 * Runs during the application's database update, after the schema has been updated. Every
 * UserPropertyInfo that is not yet published is marked as published and saved. The changed objects
 * are reported through UpdateStatus, and then the marker file is removed so that later starts no
 * longer ask for an update.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Updating;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Xpo;
using DevExpress.Data.Filtering;


namespace Elledex.UserProperties.Module.Win.DatabaseUpdate;

public class Updater : ModuleUpdater
{
    /// <summary>
    /// The same text is used as both context and title in UpdateStatus. The module's StatusUpdating
    /// handler compares against it to pick out these reports.
    /// </summary>
    public const string ContextName = "UserProperties UpdateDB Schema";

    public Updater(IObjectSpace objectSpace, Version currentDBVersion) :
        base(objectSpace, currentDBVersion)
    {
    }

    public override void UpdateDatabaseAfterUpdateSchema()
    {
        base.UpdateDatabaseAfterUpdateSchema();

        // When the object space cannot create this type, the method returns early and the marker
        // file is not deleted.
        if (!ObjectSpace.CanInstantiate(typeof(UserPropertyInfo)))
        {
            return;
        }

        // ToArray takes a fixed snapshot before the flags change. The same array is iterated,
        // tested for emptiness and passed on as the status payload.
        var list = ObjectSpace.GetObjects<UserPropertyInfo>(CriteriaOperator.FromLambda<UserPropertyInfo>((x) => !x.IsPublished)).ToArray();
        foreach (var userPropertyInfo in list)
        {
            userPropertyInfo.IsPublished = true;
        }

        // Saving comes before the status report and the file deletion. If the commit throws, the
        // marker stays and the next start tries again.
        ObjectSpace.CommitChanges();  // Wichtig

        if (list.Any())
        {
            UpdateStatus(ContextName, ContextName, "UserProperties veröffentlicht", list);
        }

        UserPropertiesWinModule.DeleteUpdateDBFile();
    }

    public override void UpdateDatabaseBeforeUpdateSchema()
    {
        base.UpdateDatabaseBeforeUpdateSchema();
    }
}
