/*
 * On the contact detail view, adds a toolbar action that refreshes the contact from the clipboard,
 * plus keyboard shortcuts on the three address editors. Delete removes that address, Ctrl+C copies
 * its full text, and Ctrl+V fills it from clipboard text, creating the address first if needed.
 * Editor controls are collected into a name-to-control map once the view's controls exist. The key
 * handler finds the member by control reference and then edits CurrentObject in the view's
 * ObjectSpace. Handlers are detached and the map is emptied on deactivation.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Editors;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Elledex.Module.Win.Controllers
{
    public partial class ContactCaptureAndAddressController : Elledex.Module.Controllers.BaseControllers.BusinessObjectDetailViewController<Elledex.Module.BusinessObjects.Contact>
    {
        /// <summary>
        /// This toolbar action does not depend on any selection.
        /// </summary>
        private DevExpress.ExpressApp.Actions.SimpleAction FillFromClipboard;

        /// <summary>
        /// Maps each address member name to its editor control. It is filled in
        /// OnViewControlsCreated, read by the key handler to tell which address a key press belongs
        /// to, and emptied on deactivation.
        /// </summary>
        private readonly Dictionary<string, Control> _addressEditorControls = new Dictionary<string, Control>();
        public ContactCaptureAndAddressController()
        {
            this.FillFromClipboard = new DevExpress.ExpressApp.Actions.SimpleAction(this, this.GetActionID("FillFromClipboard"), DevExpress.Persistent.Base.PredefinedCategory.Tools) { Caption = "Aus Zwischenablage aktualisieren", ImageName = "Paste", SelectionDependencyType = DevExpress.ExpressApp.Actions.SelectionDependencyType.Independent };
            this.FillFromClipboard.Execute += FillFromClipboard_Execute;

        }

        private void FillFromClipboard_Execute(object sender, SimpleActionExecuteEventArgs e)
        {
            // The clipboard work itself is done by SetOrRefreshContactDataFormClipboard.
            this.SetOrRefreshContactDataFormClipboard();
        }

        protected override void OnActivated()
        {
            base.OnActivated();
        }
        protected override void OnDeactivated()
        {
            base.OnDeactivated();

            // The handler is detached before the map is cleared, so controls that stay alive stop
            // calling into this controller once it is deactivated.
            foreach (var control in _addressEditorControls.Values)
            {
                control.KeyDown -= AddressControl_KeyDown;
            }

            _addressEditorControls.Clear();
        }
        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();

            // These names must match the keys of both switches in AddressControl_KeyDown. A name
            // unknown there would be found in the map but resolve to no address.
            SubscribeAddressEditorKeyDown("BusinessAddress");
            SubscribeAddressEditorKeyDown("HomeAddress");
            SubscribeAddressEditorKeyDown("OtherAddress");
        }

        private void SubscribeAddressEditorKeyDown(string memberName)
        {
            var detailView = View;
            if (detailView == null)
                return;

            // An editor that is missing, or whose control is not created yet, yields null and is
            // skipped, so that address gets no shortcuts.
            var propertyViewItem = detailView.FindItem(memberName) as PropertyEditor;
            Control control = propertyViewItem?.Control as Control;

            if (control == null)
                return;

            _addressEditorControls[memberName] = control;
            control.KeyDown += AddressControl_KeyDown;
        }


        /// <summary>
        /// Only Delete (with any modifiers), Ctrl+C and Ctrl+V pass the first check; every other
        /// key reaches the editor untouched. For example, Ctrl+V on HomeAddress with no address
        /// creates a new Address, assigns it to the contact, and then fills it from the clipboard.
        /// </summary>
        private void AddressControl_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Delete && !(e.Control && (e.KeyCode == Keys.C || e.KeyCode == Keys.V)))
                return;

            var control = sender as Control;
            string memberName = null;

            // The event supplies only the sender control, so the member is found by reference
            // identity against the stored controls.
            foreach (var pair in _addressEditorControls)
            {
                if (ReferenceEquals(pair.Value, control))
                {
                    memberName = pair.Key;
                    break;
                }
            }

            if (memberName == null)
                return;

            // This is the current value of that address reference; null means the contact has none
            // yet.
            var address = memberName switch
            {
                "BusinessAddress" => CurrentObject.BusinessAddress,
                "HomeAddress" => CurrentObject.HomeAddress,
                "OtherAddress" => CurrentObject.OtherAddress,
                _ => null
            };

            if (e.KeyCode == Keys.Delete)
            {
                // The contact's reference is cleared before the Address is deleted, so the contact
                // no longer points at the deleted object. Refresh then shows the empty editor.
                if (address != null)
                {
                    switch (memberName)
                    {
                        case "BusinessAddress":
                            CurrentObject.BusinessAddress = null;
                            break;
                        case "HomeAddress":
                            CurrentObject.HomeAddress = null;
                            break;
                        case "OtherAddress":
                            CurrentObject.OtherAddress = null;
                            break;
                    }

                    ObjectSpace.Delete(address);
                    View.Refresh();
                }

                // The key is consumed even when there was no address, so the editor never runs its
                // own Delete handling.
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }

            // Reaching this point with C means Ctrl is held, because the first check lets C
            // through only together with Control.
            if (e.KeyCode == Keys.C)
            {
                var fullAddress = address?.FullAddress;
                if (fullAddress.IsNotEmptyOrWhiteSpace())
                {
                    // Copies the composed FullAddress as Unicode text. When there is no address,
                    // the clipboard is left as it was.
                    Clipboard.SetText(fullAddress, TextDataFormat.UnicodeText);
                }

                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }

            // Only Ctrl+V gets here. A missing address is created in the view's ObjectSpace and
            // attached first, so the paste always has a target.
            if (address == null)
            {
                address = ObjectSpace.CreateObject<Address>();

                switch (memberName)
                {
                    case "BusinessAddress":
                        CurrentObject.BusinessAddress = address;
                        break;
                    case "HomeAddress":
                        CurrentObject.HomeAddress = address;
                        break;
                    case "OtherAddress":
                        CurrentObject.OtherAddress = address;
                        break;
                }
            }

            var clipboardText = Clipboard.GetText(TextDataFormat.UnicodeText);
            // With blank clipboard text the method returns before marking the key handled. The
            // editor then processes Ctrl+V itself, and any address just created stays attached.
            if (clipboardText.IsEmptyOrWhiteSpace())
                return;

            // ParseAndFillAddress writes the clipboard text into the address, and Refresh makes
            // the editor show the result.
            ParseAndFillAddress(address, clipboardText);
            View.Refresh();

            e.Handled = true;
            e.SuppressKeyPress = true;
        }

        /// <summary>
        /// Each row holds a German country name followed by three codes, and the input must equal
        /// one of those codes exactly, including case. Rows are tested in list order and the first
        /// hit wins: "A" gives Österreich, and "BE" gives Belgien because that row comes before the
        /// later one that also holds BE. Input matching no code, including null, is returned
        /// unchanged, as it is when anything in the try block throws.
        /// </summary>
        private string GetCountryFromCountryCode(string code)
        {
            try
            {
                List<string[]> countryCodes = new List<string[]>();
                countryCodes.Add(new string[] { "Belgien","BE", "BEL", "B" });
                countryCodes.Add(new string[] { "Bulgarien","BE", "BG", "BG" });
                countryCodes.Add(new string[] { "Dänemark","DK", "DNK", "DK" });
                countryCodes.Add(new string[] { "Deutschland","DE", "DEU", "D" });
                countryCodes.Add(new string[] { "Estland","EE", "EST", "EST" });
                countryCodes.Add(new string[] { "Finnland","FI", "FIN", "FIN" });
                countryCodes.Add(new string[] { "Frankreich", "FR", "FRA", "F" });
                countryCodes.Add(new string[] { "Griechenland","GR", "GRC", "GR" });
                countryCodes.Add(new string[] { "Großbritannien","GB", "GBR", "GB" });
                countryCodes.Add(new string[] { "Irland","IE", "IRL", "IRL" });
                countryCodes.Add(new string[] { "Italien", "IT", "ITA", "I" });
                countryCodes.Add(new string[] { "Kroatien", "HR", "HRV", "HR" });
                countryCodes.Add(new string[] { "Lettland", "LV", "LVA", "LV" });
                countryCodes.Add(new string[] { "Litauen", "LT", "LTU", "LT" });
                countryCodes.Add(new string[] { "Luxemburg", "LU", "LUX", "L" });
                countryCodes.Add(new string[] { "Malta", "MT", "MLT", "M" });
                countryCodes.Add(new string[] { "Niederlande", "NL", "NLD", "NL" });
                countryCodes.Add(new string[] { "Nordirland","NI", "NI", "NI" });
                countryCodes.Add(new string[] { "Norwegen", "NO", "NOR", "N" });
                countryCodes.Add(new string[] { "Österreich", "AT", "AUT", "A" });
                countryCodes.Add(new string[] { "Polen", "PL", "POL", "PL" });
                countryCodes.Add(new string[] { "Portugal", "PT", "PRT", "P" });
                countryCodes.Add(new string[] { "Rumänien", "RO", "ROU", "RO" });
                countryCodes.Add(new string[] { "Schweden","SE", "SWE", "S" });
                countryCodes.Add(new string[] { "Spanien", "ES", "ESP", "E" });
                countryCodes.Add(new string[] { "Schweiz", "CH", "CHE", "CH" });
                countryCodes.Add(new string[] { "Slowenien", "SI", "SVN", "SLO" });
                countryCodes.Add(new string[] { "Slowakei", "SK", "SVK", "SK" });
                countryCodes.Add(new string[] { "Tschechien","CZE", "CZ", "CZ" });
                countryCodes.Add(new string[] { "Ungarn", "HU", "HUN", "H" });
                countryCodes.Add(new string[] { "Zypern", "CY", "CYP", "CY" });
                foreach (var cc in countryCodes)
                {
                    if (cc[1] == code || cc[2] == code || cc[3] == code)
                        return cc[0];
                }
            }
            catch
            {
            }
            return code;
        }
    }
}
