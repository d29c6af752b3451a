/*
 * Non-persistent input object carrying one free text value. It is presented in a list view with a
 * find panel and an auto-filter row, without a new-item row or detail pane, and users cannot
 * create it.
 */
using System.ComponentModel;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.Persistent.Base;

#pragma warning disable CA1416 // This call site is reachable on all platforms. 'ListViewAutoFilterRowAttribute' is unsupported on: 'android', 'browser', 'ios', 'maccatalyst', 'tvos'
namespace Elledex.Module.BusinessObjects
{
    [DomainComponent]
    [CreatableItem(false)]
    [DefaultListViewOptions(MasterDetailMode.ListViewOnly, false, NewItemRowPosition.None)]
    [DisplayName("Textwert setzen")]
    [ListViewFindPanel(true)]
    [ListViewAutoFilterRow(true)]
    public class StringInputObject 
    {
        /// <summary>
        /// Stays null until text is entered.
        /// </summary>
        public string InputText { get; set; }
    }
}
#pragma warning restore CA1416 // 'ListViewAutoFilterRowAttribute' is unsupported on: 'android', 'browser', 'ios', 'maccatalyst', 'tvos'
