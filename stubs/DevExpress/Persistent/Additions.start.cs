// Stand-in for DevExpress XAF security (DevExpress.ExpressApp.Security): the security module's model extension of navigation items (ItemPath).
using System.Collections.Generic;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Model.Core;
using DevExpress.ExpressApp.SystemModule;

namespace DevExpress.ExpressApp.Security
{
    public sealed partial class SecurityModule
    {
        static SecurityModule()
        {
            ModelNodeBehaviors.Register(typeof(IModelNavigationItemPath), nameof(IModelNavigationItemPath.ItemPath), (node, args) => GetItemPath(node));
        }

        /// <summary>Navigation items get ItemPath, the path navigation permissions name.</summary>
        public override void ExtendModelInterfaces(ModelInterfaceExtenders extenders)
        {
            base.ExtendModelInterfaces(extenders);
            extenders.Add<IModelNavigationItem, IModelNavigationItemPath>();
        }

        /// <summary>"Application/NavigationItems/Items/Group/Items/Item": the ids of the item and its parent items.</summary>
        private static string GetItemPath(ModelNode node)
        {
            var ids = new List<string>();
            for (var n = node; n != null; n = n.ParentNode)
                if (n is IModelNavigationItem) ids.Insert(0, n.Id);
            return "Application/NavigationItems/Items/" + string.Join("/Items/", ids);
        }
    }
}
