/*
 * Dock panel ids in Guid string form, one per panel kind and host view.
 * DockPanelViewControllerBase parses them with new Guid. They must therefore stay valid Guid
 * strings and distinct, or panels would be found under the wrong id or not at all. Two further
 * values stand for saved visibility states, and one string is a view id suffix.
 */
namespace Elledex.Module.Win.Controllers.DockPanels {
    public static class DockPanelGuids {
        /// <summary>
        /// Ids come in one constant per host view (contact or task, detail or list) for each panel
        /// content.
        /// </summary>
        public const string DPContactDetailViewTasks = "{56B6D504-5FAA-48C3-9F61-B206575FA13B}";
        public const string DPContactListViewTasks = "{4E599783-C759-4E76-AADB-74F6C2305994}";
        public const string DPTaskDetailViewTasks = "{A3BDB1A6-EA08-4E4F-B602-E442C7CC402E}";
        public const string DPTaskListViewTasks = "{55A27CB1-6145-4A79-87A8-3B9F77FC8E77}";

        public const string DPContactDetailViewTaskEntry = "{A8349EEC-E6E9-4D25-B9B9-DBB34E011210}";
        public const string DPContactListViewTaskEntry = "{DE9A1BEC-862D-4A30-A8D5-0DA8ED21F6D4}";
        public const string DPTaskDetailViewTaskEntry = "{CCBA4CC8-736E-4B77-9BBA-DFFEC62A9BE2}";
        public const string DPTaskListViewTaskEntry = "{75FD7074-4F90-475F-ACEE-A8AE8C5AA024}";

        public const string DPTaskDetailViewSubsequentTasks = "{31408E7B-237E-4E0F-96C0-EF42C6AF0698}";
        public const string DPTaskListViewSubsequentTask = "{A95ED7EF-F954-4924-A67C-EEA19F370B28}";

        /// <summary>
        /// A single id serves the timer panel, with no split by host view.
        /// </summary>
        public const string DPTimer = "{52EF1659-188F-4022-8468-7FC5760AE052}";
        public const string DPPreviewContactDetailView = "{3434EC28-06A3-48AA-B98A-3938CE55AAE4}";
        public const string DPPreviewContactListView = "{37871B2D-189B-4956-A87C-180141C94691}";
        public const string DPPreviewTaskDetailView = "{E31DD456-C1DB-4630-B34A-36A2BA626F60}";
        public const string DPPreviewTaskListView = "{16219CDC-6275-4612-8B90-6E7051143DF1}";
        public const string DPPreviewTaskEntryDetailView = "{957E2F9C-FC01-47C8-B580-CC5A87655707}";
        public const string DPPreviewTaskEntryListView = "{2B49CC50-A3CF-4E3C-9069-E9CBFDF8DE66}";

        /// <summary>
        /// Same value as the Guid CreateControlOnDockPanel compares with a hidden panel's
        /// SavedDockingContainerId to switch the panel to auto-hide.
        /// </summary>
        public const string DPVisibilityAutoHide = "{B229A411-3FBA-49FA-A69E-87634C3DC27D}";
        public const string DPVisibilityVisible = "{C1DAD030-FD8A-4C82-88E1-DA4FCAB787CB}";

        public const string SuffixDockpanelView = "_DP";
    }
}
