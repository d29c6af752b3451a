/*
 * Combo box that edits a TimeSpan through a plain text field plus a drop-down of preset entries.
 * ExtractParsedValue turns typed or stored values into a TimeSpan, and Value exposes that result.
 * On each value change, the formatted text is matched against the items to select one. Each time
 * the popup opens, its list box gets a handler that keeps the scroll bar on the selected entry.
 * Dispose detaches the handlers wired in the constructor.
 */
using System;
using System.ComponentModel;
using DevExpress.Utils.Win;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors;

namespace Elledex.Module.Win.Editors {
    /// <summary>
    /// TimeSpanItem mit regulärem Textfeld und einem TimeSpan-Dropdown.
    /// </summary>
    [ToolboxItem(false)]
    public class TimeSpanEditWithDropDown : ComboBoxEdit {
        public TimeSpanEditWithDropDown() {
            EditValueChanged += TimeSpanEditWithDropDown_EditValueChanged;
            BeforePopup += TimeSpanEditWithDropDown_BeforePopup;
        }

        /// <summary>
        /// Damit der Editor in den DXApplicationModelEditor kommt
        /// </summary>
        static TimeSpanEditWithDropDown() {
            RepositoryItemTimeSpanEditWithDropDown.Register();
        }

        /// <summary>
        /// Unless already handled, every input ends as a TimeSpan: null, blank or unparsable text
        /// and values of other types all give TimeSpan.Zero. For example "01:30" parses to 1 hour
        /// 30 minutes, while "abc" gives zero.
        /// </summary>
        protected override object ExtractParsedValue(ConvertEditValueEventArgs e) {
            if( e.Handled )
                return e.Value;

            if( e.Value == null || string.IsNullOrWhiteSpace(e.Value.ToString()) ) {
                return TimeSpan.Zero;
            }

            if( e.Value is TimeSpan ) {
                return e.Value;
            }

            if( e.Value is string s ) {
                try {
                    return TimeSpan.Parse(s);
                } catch {
                    return TimeSpan.Zero;
                }
            }

            return TimeSpan.Zero;
        }

        public TimeSpan Value {
            get {
                // A fresh args object has Handled false, so the conversion never takes the first
                // branch and the cast to TimeSpan always succeeds.
                var args = new ConvertEditValueEventArgs();
                args.Value = EditValue;
                return (TimeSpan)ExtractParsedValue(args);
            }
        }

        public override string EditorTypeName {
            get { return "XafTimeSpanEditWithDropDown"; }
        }

        private void TimeSpanEditWithDropDown_EditValueChanged( object sender, EventArgs e ) {
            // A TimeSpan is formatted with the display format string, so the text compared with
            // the items matches how they are shown; the match is exact, and without one the
            // selection is left as it is.
            var formatString = EditValue == null ? string.Empty : EditValue.ToString();
            if( EditValue is TimeSpan ) {
                formatString = Value.ToString( Properties.DisplayFormat.FormatString );
            }
            if( Properties.Items.Contains( formatString ) ) {
                SelectedItem = formatString;
            }
        }

        private void TimeSpanEditWithDropDown_BeforePopup( object sender, EventArgs e ) {
            var popupControl = sender as IPopupControl;
            if( popupControl == null )
                return;
            var popupListBox = popupControl.PopupWindow?.Controls[0] as DevExpress.XtraEditors.Popup.PopupListBox;
            if( popupListBox == null )
                return;

            // BeforePopup fires on every opening, so the handler is removed before being added to
            // keep a single subscription on the list box.
            popupListBox.SelectedIndexChanged -= popupListBox_SelectedIndexChanged;
            popupListBox.SelectedIndexChanged += popupListBox_SelectedIndexChanged;
        }

        private void popupListBox_SelectedIndexChanged( object sender, EventArgs e ) {
            var list = sender as DevExpress.XtraEditors.Popup.PopupListBox;
            DevExpress.XtraEditors.VScrollBar vScroll = null;
            foreach( var con in list.Controls ) {
                if( con is DevExpress.XtraEditors.VScrollBar ) {
                    vScroll = ( DevExpress.XtraEditors.VScrollBar ) con;
                    break;
                }
            }
            if( list.IsHandleCreated ) {
                // BeginInvoke needs a created handle and defers the scroll until the list box has
                // finished its own selection change. The index is capped at Maximum, so index 30
                // with a Maximum of 25 sets 25.
                list.BeginInvoke(new Action(() => {
                    vScroll.Value = Math.Min(vScroll.Maximum, list.SelectedIndex);
                }));
            }
        }

        protected override void Dispose( bool disposing ) {
            if( disposing ) {
                EditValueChanged -= TimeSpanEditWithDropDown_EditValueChanged;
                BeforePopup -= TimeSpanEditWithDropDown_BeforePopup;
            }
            base.Dispose( disposing );
        }
    }
}
