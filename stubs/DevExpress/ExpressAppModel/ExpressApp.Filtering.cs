// Stand-in for XAF list view search settings (DevExpress.ExpressApp.Filtering): only the members Elledex uses.
using System;

namespace DevExpress.ExpressApp.Filtering
{
    /// <summary>Whether a member takes part in the full text search of list views.</summary>
    public enum SearchMemberMode
    {
        Unknown,
        Include,
        Exclude
    }

    /// <summary>Includes a member in (or excludes it from) the full text search.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true)]
    public partial class SearchMemberOptionsAttribute : Attribute
    {
        public SearchMemberOptionsAttribute(SearchMemberMode searchMemberMode)
        {
            SearchMemberMode = searchMemberMode;
        }

        public SearchMemberMode SearchMemberMode { get; }
    }
}
