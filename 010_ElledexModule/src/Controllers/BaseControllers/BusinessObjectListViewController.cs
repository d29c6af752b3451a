/*
 * Narrows the shared business-object controller base to `ListView` targets and adds nothing else.
 */
using DevExpress.ExpressApp;

namespace Elledex.Module.Controllers.BaseControllers;

public abstract class BusinessObjectListViewController<TObjectType> : BusinessObjectViewController<ListView, TObjectType> where TObjectType : class
{
    
}
