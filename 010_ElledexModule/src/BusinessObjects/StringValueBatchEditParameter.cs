/*
 * Defines non-persistent parameter objects for a dialog that sets a text value on many records at
 * once. The user picks one EditParameter from AvailableProperties, and the value choices then come
 * from that entry's AvailableValues. The code creating the dialog has to fill AvailableProperties,
 * because nothing here does.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.Persistent.Base;
using Elledex.Module.BusinessObjects.BaseObjects;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Elledex.Module.BusinessObjects
{
    [DomainComponent]
    [DisplayName("Textwert setzen")]
    [CreatableItem(false)]
    [DefaultListViewOptions(MasterDetailMode.ListViewOnly, false, NewItemRowPosition.None)]
    [ListViewFindPanel(true)]
    [ListViewAutoFilterRow(true)]
    public class StringValueBatchEditParameter
    {
        /// <summary>
        /// ImmediatePostData makes the value list below reload as soon as a different property is
        /// chosen.
        /// </summary>
        [ImmediatePostData]
        [DataSourceProperty(nameof(AvailableProperties))]
        [DisplayName("Eigenschaft")]
        public EditParameter Property { get; set; }

        [EditorAlias("DynamicComboBoxPropertyEditor")]
        [DataSourceProperty(nameof(FilteredStringValues))]
        [DisplayName("Neuer Wert")]
        public string StringValue { get; set; }
        
        [Browsable(false)]
        public IList<string> FilteredStringValues => AvailableProperties?.FirstOrDefault(p => p.Name == Property?.Name?.IfEmpty("").Replace(" ", ""))?.AvailableValues ?? new List<string>();

        [Browsable(false)]
        public IList<EditParameter> AvailableProperties { get; set; }
    
    }

    [DomainComponent]
    [CreatableItem(false)]
    [DefaultProperty(nameof(Caption))]
    [DefaultListViewOptions(MasterDetailMode.ListViewOnly, false, NewItemRowPosition.None)]
    [ListViewFindPanel(true)]
    [ListViewAutoFilterRow(true)]
    public class EditParameter
    {
        /// <summary>
        /// Caption is what the user sees, while the hidden Name is the key that
        /// FilteredStringValues matches on.
        /// </summary>
        [DisplayName("Name")]
        public string Caption { get; set; }
        [Browsable(false)]
        public string Name { get; set; }
        [Browsable(false)]
        public string StringValue { get; set; }
        [Browsable(false)]
        public IList<string> AvailableValues { get; set; }
    }
}
