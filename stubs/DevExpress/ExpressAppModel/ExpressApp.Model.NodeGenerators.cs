// Stand-in for the XAF model node generators (DevExpress.ExpressApp.Model.NodeGenerators): the view id helper;
// only the members Elledex calls.
using System;

namespace DevExpress.ExpressApp.Model.NodeGenerators
{
    /// <summary>Builds the ids of the default views of a business class ("Contact_ListView", ...).</summary>
    public static partial class ModelNodeIdHelper
    {
        public static string GetTypeId(Type type) => type == null ? null : type.Name;

        public static string GetListViewId(Type type) => type == null ? null : GetTypeId(type) + "_ListView";

        public static string GetDetailViewId(Type type) => type == null ? null : GetTypeId(type) + "_DetailView";

        public static string GetLookupListViewId(Type type) => type == null ? null : GetTypeId(type) + "_LookupListView";

        public static string GetNestedListViewId(Type type, string collectionMemberName) =>
            type == null ? null : GetTypeId(type) + "_" + collectionMemberName + "_ListView";
    }
}
