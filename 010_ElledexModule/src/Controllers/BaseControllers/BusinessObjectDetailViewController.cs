/*
 * Specializes BusinessObjectViewController with DetailView as its view type for controllers
 * handling TObjectType objects.
 */
using DevExpress.ExpressApp;

namespace Elledex.Module.Controllers.BaseControllers;

public abstract class BusinessObjectDetailViewController<TObjectType> : BusinessObjectViewController<DetailView, TObjectType>
    where TObjectType : class
{
    protected BusinessObjectDetailViewController() : base() { }
}
