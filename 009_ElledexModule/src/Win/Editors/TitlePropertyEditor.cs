/*
 * Combo box editor for string members, picked by the name TitlePropertyEditor, whose list holds
 * the name of every Title object in the object space, ordered by name. Free text is accepted as
 * well. Setup stores the object space that SetupRepositoryItem queries.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.XtraEditors.Repository;
using Elledex.Module.BusinessObjects.MasterData;
using System;
using System.Linq;

namespace Elledex.Module.Win.Editors {
    [PropertyEditor( typeof( string ), "TitlePropertyEditor", false )]
    public class TitlePropertyEditor : StringPropertyEditor, IComplexViewItem {
        IObjectSpace os;
        XafApplication app;

        public TitlePropertyEditor( Type objectType, IModelMemberViewItem info ) : base( objectType, info ) { }

        /// <summary>
        /// XAF calls this for IComplexViewItem editors. The stored os is what SetupRepositoryItem
        /// reads.
        /// </summary>
        public void Setup( IObjectSpace objectSpace, XafApplication application ) {
            os = objectSpace;
            app = application;
        }

        // Hier das Combobox aufbauen
        // DisplayMember bringt nix - es wird immer der String in die View geschrieben
        // EditValue transformieren gibt es nicht als property editor (RepositoryItemComboBox) =>
        // http://documents.devexpress.com/WinForms/DevExpress.XtraEditors.Repository.RepositoryItemComboBox.EditValueTransform?v=17.2

        protected override object CreateControlCore() {
            return new DevExpress.XtraEditors.ComboBoxEdit();
        }
        protected override RepositoryItem CreateRepositoryItem() {
            return new RepositoryItemComboBox();
        }
        protected override void SetupRepositoryItem( RepositoryItem item ) {
            base.SetupRepositoryItem(item);

            // ToArray runs the query once, so the list is a snapshot taken during setup. Names are
            // not deduplicated.
            foreach(string name in os.GetObjectsQuery<Title>().Select(x => x.Name).OrderBy(x => x).ToArray()) {
                ((RepositoryItemComboBox)item).Items.Add(name);
            }

            ((RepositoryItemComboBox)item).TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;
            ((RepositoryItemComboBox)item).ItemAutoHeight = true;
            ((RepositoryItemComboBox)item).PopupSizeable = true;
            ((RepositoryItemComboBox)item).ValidateOnEnterKey = true;
            ((RepositoryItemComboBox)item).ImmediatePopup = true;
        }
    }
}
