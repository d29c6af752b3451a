/*
 * Database updater for the time module. Both update hooks only call the base implementation, so
 * this module adds no schema or data changes of its own.
 */
using System;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Updating;
using DevExpress.ExpressApp.Xpo;

namespace Elledex.Time.Module.DatabaseUpdate;

using Elledex.Module.BusinessObjects;

public class Updater : ModuleUpdater
{
	public Updater(IObjectSpace objectSpace, Version currentDBVersion) : base(objectSpace, currentDBVersion)
	{
	}

	public override void UpdateDatabaseAfterUpdateSchema()
	{
		base.UpdateDatabaseAfterUpdateSchema();
	}

	public override void UpdateDatabaseBeforeUpdateSchema()
	{
		base.UpdateDatabaseBeforeUpdateSchema();
	}
}
