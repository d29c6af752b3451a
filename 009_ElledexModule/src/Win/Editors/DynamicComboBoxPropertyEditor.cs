/*
 * Edits a string property through a combo box whose list comes from another property of the same
 * object, named by a DataSourcePropertyAttribute on the edited property. The list is filled once
 * when the control is created and rebuilt on every focus, so it follows later changes to the
 * source property. Reflection always runs against the type passed to the constructor.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.Persistent.Base;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Popup;
using DevExpress.XtraEditors.Repository;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Elledex.Module.Win.Editors {
    [PropertyEditor(typeof(string), "DynamicComboBoxPropertyEditor", false)]
    public class DynamicComboBoxPropertyEditor : StringPropertyEditor, IComplexViewItem {
        private XafApplication app;
        private IObjectSpace os;
        /// <summary>
        /// Stored because the lookups reflect over this type, not over the current object's runtime
        /// type.
        /// </summary>
        private Type objectType;

        public DynamicComboBoxPropertyEditor(Type objectType, IModelMemberViewItem model) : base(objectType, model) {
            this.objectType = objectType;
        }

        protected override RepositoryItem CreateRepositoryItem() {
            return new RepositoryItemComboBox();
        }

        public void Setup(IObjectSpace objectSpace, XafApplication application) {
            app = application;
            os = objectSpace;
        }

        protected override object CreateControlCore() {
            var comboBox = new ComboBoxEdit();

            // Initial items von PropertyEditor holen
            string sourceProperty = GetDataSourcePropertyName(objectType, this.Model.PropertyName);
            if (!string.IsNullOrEmpty(sourceProperty)) {
                // Only a value that is an IEnumerable<string> is used; a missing property, a null
                // value or another element type leaves the list empty.
                var sourceItems = objectType.GetProperty(sourceProperty)?.GetValue(this.CurrentObject) as IEnumerable<string>;
                if (sourceItems != null) {
                    comboBox.Properties.Items.AddRange(sourceItems.ToList());
                }
            }

            comboBox.GotFocus += (s, e) => {
                // Cleared first so that refilling on every focus does not append the same items
                // again.
                comboBox.Properties.Items.Clear();

                string sourceProperty = GetDataSourcePropertyName(this.objectType, this.Model.PropertyName);
                if (!string.IsNullOrEmpty(sourceProperty)) {
                    var sourceItems = this.objectType.GetProperty(sourceProperty)?.GetValue(this.CurrentObject) as IEnumerable<string>;
                    if (sourceItems != null) {
                        comboBox.Properties.Items.AddRange(sourceItems.ToList());
                    }
                }
            };
            return comboBox;
        }

        private string GetDataSourcePropertyName(Type objectType, string propertyName) {
            // Returns null when the property does not exist or carries no
            // DataSourcePropertyAttribute; attributes are looked up with inherit set to false.
            var attr = objectType.GetProperty(propertyName)?.GetCustomAttributes(typeof(DataSourcePropertyAttribute), false)
                            .OfType<DataSourcePropertyAttribute>().FirstOrDefault();
            return attr?.DataSourceProperty;
        }


    }
}
