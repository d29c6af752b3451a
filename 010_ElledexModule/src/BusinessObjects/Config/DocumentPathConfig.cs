/*
 * Stores one root folder path per Branch as a persistent XPO object, edited in XAF through a
 * list-only view under the Config navigation group, with a find panel, an auto filter row and no
 * new-item row. Each setter goes through SetPropertyValue, so the session tracks the change and
 * saves it on commit.
 */
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Xpo;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.Validation;
using DevExpress.Xpo;
using DevExpress.Persistent.BaseImpl;
using DevExpress.ExpressApp;
using Elledex.Module;
using Elledex.Module.BusinessObjects.BaseObjects;

namespace Elledex.Module.BusinessObjects.Config {
    [XafDisplayName("Dokumenten Ordner")]
    [ImageName("DocumentPathConfig")]
    [DefaultListViewOptions(MasterDetailMode.ListViewOnly, true, NewItemRowPosition.None)]
    [ListViewFindPanel(true)]
    [ListViewAutoFilterRow(true)]
    [NavigationItem(true, GroupName = "Config")]
    public class DocumentPathConfig : DevExpress.Persistent.BaseImpl.BaseObject {
        public DocumentPathConfig(Session session) : base(session) { }
        public override void AfterConstruction() {
            base.AfterConstruction();
        }

        private Branch _branch = null;
        [XafDisplayName("Bereich")]
        public Branch Branch
        {
            get { return _branch; }
            set { SetPropertyValue(nameof(Branch), ref _branch, value); }
        }

        private string _rootPath;
        [XafDisplayName("Root Pfad")]
        [Size(255)]
        public string RootPath
        {
            get { return _rootPath; }
            set { SetPropertyValue(nameof(RootPath), ref _rootPath, value); }
        }
        
        /// <summary>
        /// Builds the display text from the branch name, which is null when no Branch is set
        /// because of ?., and RootPath, passing both through IgnoreNulls and then ConcatWith with "
        /// - " between them.
        /// </summary>
        public override string ToString() {
            return new string[] { Branch?.Name, RootPath}.IgnoreNulls().ConcatWith(" - ");
        }
        

    }
}
