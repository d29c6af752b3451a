/*
 * Static helpers for a DevExpress XAF module: they convert text between plain, RTF and HTML with
 * RichEditDocumentServer, rewrite German-style phone numbers into a "+49 (area) digit pairs" form,
 * switch XAF actions on and off by key, build action IDs and an Outlook link in HTML, open popup
 * dialogs for text input or confirmation, and unify empty strings. ToClearText and
 * GetTaskEntryTextWithOutlookLink both go through ToHtml, and Format_Nr hands its final digit
 * groups to Format_Number. The only shared state is the public static text fields, which are not
 * readonly, so a reassignment from anywhere changes them for every later reader.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.ConditionalAppearance;
using DevExpress.ExpressApp.Core;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl.PermissionPolicy;
using DevExpress.Xpo;
using Elledex.Module.BusinessObjects;
using Microsoft.VisualBasic;
using System;
using System.Linq;
using System.Reflection.Metadata;
using System.Text.RegularExpressions;
using DevExpress.XtraRichEdit;
using HtmlAgilityPack;

namespace Elledex.Extensions;

public static class MiscellaneousExtensions
{
    #region "Formatierung von Blöcken"
    /// <summary>
    /// Fixed German UI text markers; being static and not readonly, they hold one value per process
    /// that all callers see.
    /// </summary>
    public static string TxTBlockAttachments = "Anlage:";
    public static string TxTBlockEMailDraft = "-Entwurf-";
    public static string UserAll = "Alle";
    #endregion

    #region " RTF-ToClearCheck"
    
        public static string ToHtml(this string text)
        {
            if (text.IsEmptyOrWhiteSpace())
                return string.Empty;
            // Any text starting with "<" is taken to be HTML already and is returned without
            // parsing.
            if (text.StartsWith("<"))
                return text;
            using (RichEditDocumentServer rtfServer = new RichEditDocumentServer())
            {

                // A leading "{\rtf" selects the RTF loader; anything else is loaded as plain text,
                // so line breaks become HTML paragraphs.
                if ((text.IfEmpty("")).StartsWith(@"{\rtf"))
                    rtfServer.RtfText = text;
                else
                    rtfServer.Text = text;

                return rtfServer.HtmlText;
            }
        }
        public static string ToRtf(this string text)
        {
            if (text.IsEmptyOrWhiteSpace())
                return string.Empty;
            // Mirror of ToHtml: RTF input is returned unchanged, a leading "<" is loaded as HTML,
            // and everything else is loaded as plain text.
            if ((text.IfEmpty("")).StartsWith(@"{\rtf"))
                return text;
            using (RichEditDocumentServer rtfServer = new RichEditDocumentServer())
            {
                
                if (text.StartsWith("<"))
                    rtfServer.HtmlText = text;
                else
                    rtfServer.Text = text;

                return rtfServer.RtfText;

            }
        }
        public static string ToClearText(this string text)
        {
            if (text.IsEmptyOrWhiteSpace())
                return string.Empty;
            // Going through ToHtml first lets one HtmlText load handle RTF, HTML and plain input
            // alike; reading Text then drops all formatting.
            text = text.ToHtml();
            using (RichEditDocumentServer rtfServer = new RichEditDocumentServer())
            {
                rtfServer.HtmlText = text;
                return rtfServer.Text;
            }
        }
        #endregion

        #region " Format_Nr "
        /// <summary>
        /// Groups digits in pairs with a leading space and stops grouping at the first dash, so
        /// "1234-56" becomes " 12 34 - 56": index 0 gives " 1", index 1 gives " 12", index 2 gives
        /// " 12 3", index 3 gives " 12 34", and the dash at index 4 appends " - 56" and ends the
        /// loop.
        /// </summary>
        private static string Format_Number(string number)
        {
            string numberF = "";
            number = number.Trim().Replace(" ", "");
            for (int i = 0; i <= number.Length - 1; i++)
            {
                if (number.ToCharArray()[i] == "-".ToCharArray()[0])
                {
                    numberF = numberF + " - " + number.Substring(i + 1);
                    break;
                }
                else
                {
                    if (i % 2 == 0)
                    {
                        numberF = numberF + " " + Strings.Mid(number, i + 1, 1);
                    }
                    else
                    {
                        numberF = numberF + Strings.Mid(number, i + 1, 1);
                    }
                }
            }
            return numberF;
        }
        public static string Format_Nr(this string number)
        {
            // Format_Nr
            // **************
            // *     Desc:  Telefonnummern im internationalen Format formatieren
            // *
            // *    Error:  Fehlerhafte eingaben werden unverändert zurückgegeben!
            if (number == null || number.IsEmptyOrWhiteSpace())
                return number;
            // The outer catch swallows any failure and returns number as far as it had been
            // rewritten, so callers never see an exception from this method.
            try {
                // Hyphens and en dashes, together with any spaces around them, become a bare "-",
                // which the dash-position checks further down depend on.
                number = Regex.Replace(number, @"\s*(-|–)\s*", "-");
                if (number.Contains("(0)"))
                {
                    //das "+" wird in führende doppel-nullen (00) ersetzt
                    number = number.Replace("(0) ", "0").Replace("(0)", " 0").Trim();
                    if (number.StartsWith("+"))
                        number = "00" + number.Substring(1, number.Length - 1);
                }
                string numberF = "";
                // "&" marks an exchange split and is turned into " - " at the end; national
                // numbers (one leading 0) use a space instead.
                string telExchange = "&";
                if (number.StartsWith("0") && !number.StartsWith("00"))
                    telExchange = " ";
                try {
                    // Numbers starting with "-" or "*", or shorter than four characters, are
                    // returned as they are; an exception in this check is ignored and processing
                    // goes on.
                    if (number.ToCharArray()[0] == "-".ToCharArray()[0] | number.ToCharArray()[0] == "*".ToCharArray()[0] | Strings.Len(number) < 4) {
                        return numberF + number;
                    }
                }
                catch { }
                // xnumber keeps the dash- and "(0)"-normalized input, and every early return below
                // gives back this value.
                var xnumber = number;
                string npa = "";
                bool ortsnetz = true;
                string default_country_code = "49";
                if (default_country_code != "" && default_country_code.ToCharArray()[0] != "+".ToCharArray()[0])
                    default_country_code = "+" + default_country_code;
                if (Strings.Mid(npa, 1, 1) == "0") {
                    npa = Strings.Replace(npa, "0", "", 1, 1);
                }
                if (npa != "" && ortsnetz == true) {
                    npa = default_country_code + " (" + npa + ")";
                }
                else if (npa != "" & ortsnetz == false) {
                    npa = default_country_code + " " + npa;
                }
                // A leading "49" with no parenthesis is read as a country code without "+": "49221
                // 123" becomes "0221 123". Otherwise an input that starts with "+" and already has
                // a space in the first characters and another from position 5 on is returned
                // unchanged, and so is an input that is empty after trimming.
                if (ortsnetz == true && xnumber.StartsWith("49") && !xnumber.Contains("("))
                    number = "0" + number.Substring("49".Length).Trim();
                else if (Strings.InStr(1, number, " ") > 0 & Strings.InStr(5, number, " ") > 0 & Strings.Mid(number, 1, 1) == "+" | Strings.Trim(number) == "") {
                    return numberF + xnumber;
                }
                try {
                    // Slashes and parentheses become spaces, so the area code and the rest are
                    // split by the first space.
                    number = Strings.Replace(number, "/", " ");
                    number = Strings.Replace(number, "(", " ");
                    number = Strings.Replace(number, ")", " ");
                    number = Strings.Trim(number);
                    // Everything after the first character, once dashes and spaces are removed,
                    // must be numeric; otherwise the input is returned unchanged.
                    if (!Information.IsNumeric(Strings.Replace(Strings.Replace(Strings.Mid(number, 2), "-", ""), " ", ""))) {
                        return numberF + xnumber;
                    }
                    else if (Strings.InStr(number, " ") == 0 & Strings.Mid(number, 1, 1) == "+") {
                        return numberF + xnumber;
                    }
                    else if (number.IndexOf("-") < 6 & number.IndexOf("-") > 2) {
                        //in case of service numbers, e.g. "+49 221 - 4456" insted of "222 -1234-567"
                        number = number.Substring(0, number.IndexOf("-")) + telExchange + number.Substring(number.IndexOf("-") + 1);
                    }
                    else if (number.IndexOf("-") != number.LastIndexOf("-")) {
                        number = Strings.Trim(number.Substring(0, number.IndexOf("-"))) + telExchange + Strings.Trim(number.Substring(number.IndexOf("-") + 1));
                    }
                    if (ortsnetz == true) {
                        // At most one of these three rewrites fires, because each result starts
                        // with "+", which neither of the other prefix checks accepts.
                        if (Strings.Mid(number, 1, 1) == "+") {
                            number = Strings.Left(number, Strings.InStr(number, " ") - 1) + " (" + Strings.Trim(Strings.Mid(number, Strings.InStr(4, number, " "), Strings.InStr(7, number, " ") - Strings.InStr(3, number, " "))) + ")" + Format_Number(Strings.Mid(number, Strings.InStr(7, number, " ") + 1));
                        }
                        // A national number goes to "+49 (area)" plus paired digits: "0221 123456"
                        // gives "+49 (221) 12 34 56".
                        if (Strings.Mid(number, 1, 1) == "0" & Strings.Mid(number, 2, 1) != "0") {
                            number = default_country_code + " (" + Strings.Mid(number, 2, Strings.InStr(number, " ") - 2) + ")" + Format_Number(Strings.Mid(number, Strings.InStr(number, " ") + 1));
                        }
                        if (Strings.Mid(number, 1, 2) == "00") {
                            number = "+" + Strings.Mid(number, 3, Strings.InStr(number, " ") - 2) + "(" + Strings.Trim(Strings.Mid(number, Strings.InStr(4, number, " "), Strings.InStr(8, number, " ") - Strings.InStr(4, number, " "))) + ")" + Format_Number(Strings.Mid(number, Strings.InStr(8, number, " ") + 1));
                        }
                    }
                    if (ortsnetz == false) {
                        if (Strings.Mid(number, 1, 1) == "+") {
                            number = Strings.Left(number, Strings.InStr(number, " ") - 1) + Strings.Mid(number, Strings.InStr(4, number, " "), Strings.InStr(7, number, " ") - Strings.InStr(3, number, " ")) + Format_Number(Strings.Mid(number, Strings.InStr(7, number, " ") + 1));
                        }
                        if (Strings.Mid(number, 1, 1) == "0" & Strings.Mid(number, 2, 1) != "0") {
                            number = default_country_code + " " + Strings.Mid(number, 2, Strings.InStr(number, " ") - 2) + Format_Number(Strings.Mid(number, Strings.InStr(number, " ") + 1));
                        }
                        if (Strings.Mid(number, 1, 2) == "00") {
                            number = "+" + Strings.Mid(number, 3, Strings.InStr(number, " ") - 2) + Strings.Trim(Strings.Mid(number, Strings.InStr(4, number, " "), Strings.InStr(8, number, " ") - Strings.InStr(4, number, " "))) + Format_Number(Strings.Mid(number, Strings.InStr(8, number, " ") + 1));
                        }
                    }
                    // A zero just after "(" is dropped unless characters 2 and 3 are "39" or "42";
                    // for those two country codes a "0" is put in front of the area code instead.
                    if (Strings.Mid(number, Strings.InStr(number, "(") + 1, 1) == "0" ) {
                        if (Strings.Mid(number, 2, 2) != "39" && Strings.Mid(number, 2, 2) != "42") {
                            number = Strings.Left(number, Strings.InStr(number, " ") - 1) + " (" + Strings.Mid(number, Strings.InStr(number, "(") + 2);
                        }
                    }
                    else if (Strings.Mid(number, 2, 2) == "39" || Strings.Mid(number, 2, 2) == "42") {
                        number = Strings.Left(number, Strings.InStr(number, " ") + 1) + "0" + Strings.Mid(number, Strings.InStr(number, "(") + 1);
                    }
                    // A zero right after the first space, in a number that starts with neither "+"
                    // nor "0", sends the whole number through Format_Number with npa as prefix.
                    if (Strings.Mid(number, Strings.InStr(number, " ") + 1, 1) == "0" && Strings.Mid(number, 1, 1) != "+" & Strings.Mid(number, 1, 1) != "0") {
                        number = npa + Format_Number(number);
                    }
                }
                catch
                {
                    // Any failure while rewriting gives back the normalized input in xnumber, not
                    // a partly rebuilt number.
                    return numberF + xnumber;
                }
                // Replaces each exchange marker with " - " when the check accepts telExchange.
                if (telExchange.IsNotEmptyOrWhiteSpace())
                {
                    number = number.Replace(telExchange, " - ");
                }
            }
            catch {
            }
            return number;
        }
        #endregion
 
        #region " Action- und AppEvent-Tools "
        /// <summary>
        /// XAF enables an action only when every entry of its Enabled list is true, so disabling
        /// writes false under key on every action, and enabling removes key only from those actions
        /// that hold it and leaves the other keys alone.
        /// </summary>
        public static void SetEnabledForKey(this ActionList actions, bool enabled, string key)
        {
            if (enabled)
                actions.Where(action => action.Enabled.Contains(key)).ForEach(action => action.Enabled.RemoveItem(key));
            else
                actions.ForEach(action => action.Enabled.SetItemValue(key, false));
        }
        /// <summary>
        /// Same key scheme as SetEnabledForKey, applied to the Active list, which controls whether
        /// the action is shown at all.
        /// </summary>
        public static void SetActiveForKey(this ActionList actions, bool enabled, string key)
        {
            if (enabled)
                actions.Where(action => action.Active.Contains(key)).ForEach(action => action.Active.RemoveItem(key));
            else
                actions.ForEach(action => action.Active.SetItemValue(key, false));
        }

        /// <summary>
        /// Uses the controller's runtime type name without namespace, so a controller class
        /// MyController with action "Save" gives "MyController.Save".
        /// </summary>
        public static string GetActionID(this ViewController controller, string actionName) => GetActionID(controller.GetType().Name, actionName);
        /// <summary>
        /// Both parts are trimmed before being joined with a dot.
        /// </summary>
        public static string GetActionID(this string controllerName, string actionName) => controllerName.Trim() + "." + actionName.Trim();
        #endregion

        #region "Anderes"
        /// <summary>
        /// Static, not readonly, like the text fields at the top of the class.
        /// </summary>
        public static string TxTLadeDaten = "Lade Daten...";
        
        /// <summary>
        /// entryID and subject go into the anchor as given, with no HTML encoding; the href uses
        /// the "Outlook:" scheme followed by the entry ID.
        /// </summary>
        public static string GetTaskEntryTextWithOutlookLink(string entryID, string subject, string location = "")
        {
            if (location.IsEmptyOrWhiteSpace())
            {
                return $"<a href=\"Outlook:{entryID}\">{subject}</a>";
            }
            else
            {
                // The location text starts with "Ort: ", so ToHtml loads it as plain text, and the
                // two line breaks become HTML before the anchor is appended.
                return ($"Ort: {location}" + Environment.NewLine + Environment.NewLine).ToHtml() + $"<a href=\"Outlook:{entryID}\">{subject}</a>";
            }
        }
        #endregion

        #region " Eingabe- und Bestätigungsdialoge"
        
    /// <summary>
    /// A separate object space holds a new StringInputObject, and the detail view is created as a
    /// root view in edit mode so the user can type. On OK the typed InputText is passed to
    /// onAccept, and it is null when the current object is not a StringInputObject; on Cancel
    /// onCancel runs. Either callback may be null.
    /// </summary>
    public static void ShowInputPopup(this XafApplication app, Action<string?> onAccept, Action onCancel, string? caption = null, string? title = null)
    {
        var os = app.CreateObjectSpace(typeof(StringInputObject));
        var sio = os.CreateObject<StringInputObject>();

        var dv = app.CreateDetailView(os, sio, true);
        dv.Caption = caption;
        dv.ViewEditMode = ViewEditMode.Edit;

        app.CreateController<DialogController>().SaveOnAccept = true;
        app.ShowViewStrategy.ShowViewInPopupWindow(
            dv,
            () =>
            {
                var sioRes = (dv.CurrentObject as StringInputObject)?.InputText;
                onAccept?.Invoke(sioRes);
            },
            () =>
            {
                onCancel?.Invoke();
            }
        );
    }
    
    /// <summary>
    /// Shows an empty read-only view of a ConfirmationDummy in a popup, so the dialog only offers
    /// OK and Cancel, and each button runs its callback if one was given.
    /// </summary>
    public static void ShowInputPopupOKORCancel(this XafApplication app, Action onAccept, Action onCancel, string? caption = "Bestätigung", string? title = null)
    {
        var os = app.CreateObjectSpace(typeof(ConfirmationDummy));
        var sio = os.CreateObject<ConfirmationDummy>();

        var dv = app.CreateDetailView(os, sio);
        dv.Caption = caption;
        dv.ViewEditMode = ViewEditMode.View;

        app.CreateController<DialogController>().SaveOnAccept = false;
        app.ShowViewStrategy.ShowViewInPopupWindow(
            dv,
            () =>
            {
                onAccept?.Invoke();
            },
            () =>
            {
                onCancel?.Invoke();
            }
        );
    }

    /// <summary>
    /// Non-persistent object with no members; it only gives the confirmation popup an object to
    /// display, and nothing of it is stored.
    /// </summary>
    [NonPersistent]
    public class ConfirmationDummy : XPBaseObject
    {
        public ConfirmationDummy(Session session) : base(session)
        {
        }
    }

        #endregion

        #region "Erweiterungen für Stringpräsentationen im GUI - ToNullIfEmpty / Or"
        
    /// <summary>
    /// Returns the receeiving string only if it's not an empty string or null. Otherwise, the Return value is Nothing/null. This way, null and empty strings are unified to true nulls based on 'Strings.IsNothing'.
    /// </summary>
    /// <param name="s"></param>
    /// <returns></returns>
    public static string? ToNullIfEmpty(this string? s)
    {
        // The value is returned trimmed, so " a " gives "a", while empty or whitespace-only input
        // gives null.
        if (s.IsNotEmptyOrWhiteSpace())
            return s.Trim();
        else
            return null;
    }
    /// <summary>
    /// Returns the 2nd parameter if the 1st one is empty, else returns the 1st one. If the 2nd parameter is empty as well, it returns an empty string in any case. Or-Extension is similar to 'Strings.IFEmpty()' from VB and provides code-line-efficient access to default substitution operations inside expressions.
    /// </summary>
    /// <param name="s"></param>
    /// <param name="fallback"></param>
    /// <returns></returns>
    public static string Or(this string? s, string fallback)
    {
        // s is returned untrimmed, and the fallback is returned as given, even when it is empty or
        // null.
        if (s.IsNotEmptyOrWhiteSpace())
            return s!;
        else
            return fallback;
    }

    #endregion
}
