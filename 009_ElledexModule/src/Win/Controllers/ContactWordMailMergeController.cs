/*
 * Applies the shared Word mail merge base controller to list views of Contact objects.
 */
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Win.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers;

public class ContactWordMailMergeController : WordMailMergeControllerBase<DevExpress.ExpressApp.ListView, Contact>
{ }
