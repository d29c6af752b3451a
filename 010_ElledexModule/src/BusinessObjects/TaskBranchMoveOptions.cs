/*
 * Extends the options inherited from BranchMoveOptionsBase with a task count. The count is shown
 * first in the "Tasks" layout group and is read-only, so code must fill it before showing the
 * view.
 */
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Model;
using DevExpress.Persistent.Base;
using System;

namespace Elledex.Module.BusinessObjects;

[DomainComponent]
[ImageName("Open2")]
[XafDisplayName("Bereich ändern")]
public class TaskBranchMoveOptions : BranchMoveOptionsBase
{
    [XafDisplayName("Anzahl Vorgänge")]
    [DetailViewLayout("Tasks", DerivedGroupIndex)]
    [Index(0)]
    [ModelDefault("AllowEdit", "False")]
    public int TaskCount { get; set; }
}
