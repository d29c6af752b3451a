/*
 * Property editor for string members that lets the user tick any number of template folders in a
 * checked combo box. The ticked entries are stored in the string as one value, separated by '|'
 * characters. The offered folders come from TemplateFolderFilter, based on the configured template
 * folder.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Helpers;
using System;

namespace Elledex.Module.Win.Editors {
    [PropertyEditor( typeof( string ), "TemplateFolderFilterPropertyEditor", false )]
    public class TemplateFolderFilterPropertyEditor : StringPropertyEditor {

        public TemplateFolderFilterPropertyEditor( Type objectType, IModelMemberViewItem info ) : base( objectType, info ) { }

        protected override object CreateControlCore() => new CheckedComboBoxEdit();

        protected override RepositoryItem CreateRepositoryItem() => new RepositoryItemCheckedComboBoxEdit();

        protected override void SetupRepositoryItem( RepositoryItem item ) {
            base.SetupRepositoryItem(item);
            var combo = (RepositoryItemCheckedComboBoxEdit)item;

            combo.SeparatorChar   = '|';
            combo.EditValueType   = DevExpress.XtraEditors.Repository.EditValueTypeCollection.CSV;
            combo.PopupSizeable   = true;
            combo.DropDownRows    = 20;
            combo.NullText        = "Alle Vorlagen";

            // If reading the global configuration throws, the exception is swallowed and null is
            // passed on to GetSelectableFolders.
            string templateFolder = null;
            try {
                templateFolder = GlobalConfig.Instance.TemplateFolder;
            } catch {
                // Config not yet available, fall back to no filter
            }

            // Clear drops items from an earlier setup so they are not doubled, and EndUpdate sits
            // in finally so the list is released even if enumerating the folders throws.
            combo.Items.BeginUpdate();
            try {
                combo.Items.Clear();
                foreach ( var f in TemplateFolderFilter.GetSelectableFolders( templateFolder ) )
                    combo.Items.Add( f );
            } finally {
                combo.Items.EndUpdate();
            }
        }
    }
}
