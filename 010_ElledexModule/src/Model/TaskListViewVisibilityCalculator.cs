/*
 * Shows a model property only on list views whose business class is Task or derives from it. List
 * views without a resolved type are excluded.
 */
using Elledex.Module.BusinessObjects;
using DevExpress.ExpressApp.Model;

namespace Elledex.Module.Model
{
    public class TaskListViewVisibilityCalculator : IModelIsVisible
    {
        public bool IsVisible(IModelNode node, string propertyName)
        {
            return node is IModelListView { ModelClass.TypeInfo.Type: { } type } && typeof(BusinessObjects.Task).IsAssignableFrom(type);
        }
    }
}
