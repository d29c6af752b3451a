/*
 * XAF property editor for TimeSpan members, not the default one, that shows
 * TimeSpanEditWithDropDown and initializes its repository item from the member's
 * TimeSpanDropDownAttribute.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.XtraEditors.Repository;
using Elledex.Module.Attributes;
using System;

namespace Elledex.Module.Win.Editors {
    [PropertyEditor(typeof (TimeSpan), false)]
    public class TimeSpanPropertyEditorWithDropDown : DXPropertyEditor {
        TimeSpanDropDownAttribute TimeSpanDropDownAttribute;
        public TimeSpanPropertyEditorWithDropDown(Type objectType, IModelMemberViewItem model)
            : base(objectType, model) {
            // The attribute is required: a member without it makes the constructor throw an
            // exception naming the property, before any control exists.
            TimeSpanDropDownAttribute = model.ModelMember.MemberInfo.FindAttribute<TimeSpanDropDownAttribute>();
            if(TimeSpanDropDownAttribute == null) {
                throw new Exception($"TimeSpanDropDownAttribute missing for {model.PropertyName}!");
            }
        }
        protected override object CreateControlCore() => new TimeSpanEditWithDropDown();
        protected override RepositoryItem CreateRepositoryItem() => new RepositoryItemTimeSpanEditWithDropDown();
        protected override void SetupRepositoryItem(RepositoryItem item) {
            base.SetupRepositoryItem(item);
            ((RepositoryItemTimeSpanEditWithDropDown)item).Init(Model, TimeSpanDropDownAttribute);
        }
        /// <summary>
        /// The drop-down control relies on the display format string when it matches its value
        /// against the preset items.
        /// </summary>
        public override bool CanFormatPropertyValue => true;
    }
}
