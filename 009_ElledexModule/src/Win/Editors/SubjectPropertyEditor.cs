using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Editors;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Win.Controllers;
using System;
using System.Linq;
using System.Windows.Forms;

namespace Elledex.Module.Win.Editors {
    /// <summary>
    /// Registered as a non-default string editor, so it is used only where the model names it
    /// explicitly.
    /// </summary>
    [PropertyEditor(typeof(string), "SubjectPropertyEditor", false)]
    public class SubjectPropertyEditor : StringPropertyEditor, IComplexViewItem {
        IObjectSpace os;
        XafApplication app;

        public SubjectPropertyEditor(Type objectType, IModelMemberViewItem info) : base(objectType, info) { }

        public void Setup(IObjectSpace objectSpace, XafApplication application) {
            os = objectSpace;
            app = application;
        }

        // Hier das Combobox aufbauen
        // DisplayMember bringt nix - es wird immer der String in die View geschrieben
        // Da der Subject noch nicht gespeichert wurde, und von einem ComboboxPropertyEditor gearbeitet wird,
        // würde Elledex_Mapi zu diesem Zeitpunkt einen neuen Subject anlegen
        // Es ist somit nur eine solution neue Subjects anzulegen, wenn die aktuelle Mail geparst wird
        // Und nur bestehende neue Subjects zurück zugeben, wenn man das Comboboxfenster öffnet

        private readonly MouseWheelFilter wheelFilter = new MouseWheelFilter();
        /// <summary>
        /// The wheel filter is switched on only while the pointer is over the combo, so scrolling
        /// over it does not change the chosen subject.
        /// </summary>
        protected override object CreateControlCore() {
            ComboBoxEdit control = new ComboBoxEdit();
            control.MouseWheel += OnComboMouseWheel;
            control.MouseEnter += (s, e) => wheelFilter.Active = true;
            control.MouseLeave += (s, e) => wheelFilter.Active = false;
            control.Disposed += (s, e) => {
                wheelFilter.Active = false;
                Application.RemoveMessageFilter(wheelFilter);
            };
            Application.RemoveMessageFilter(wheelFilter);
            Application.AddMessageFilter(wheelFilter);
            return control;
        }
        /// <summary>
        /// Only a closed combo swallows the wheel; with the popup open the wheel still scrolls the
        /// list.
        /// </summary>
        private void OnComboMouseWheel(object sender, MouseEventArgs e) {
            var combo = sender as ComboBoxEdit;
            if (combo != null && !combo.IsPopupOpen) {
                ((HandledMouseEventArgs)e).Handled = true;
            }
        }
        protected override RepositoryItem CreateRepositoryItem() {
            return new RepositoryItemComboBox();
        }
        protected override void SetupRepositoryItem(RepositoryItem item) {
            base.SetupRepositoryItem(item);

            // Names are materialised before IgnoreNulls and sorting, so null names never reach the
            // list and ordering happens in memory, not in the query.
            foreach (string name in os.GetObjectsQuery<Subject>().Select(x => x.Name).ToArray().IgnoreNulls().OrderBy(x => x)) {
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
