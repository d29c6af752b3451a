/*
 * Adds an action to Task detail views that creates a new Index3 object with the next free number
 * in its name and assigns it to the current task. OnActivated turns the controller on only for two
 * listed license names read from GlobalConfig. When the action runs, GetNextNumber scans all named
 * Index3 objects in the object space, uses GetLastNumbetTxt to take each name's trailing digits,
 * and builds the next name from the highest one.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Controllers.BaseControllers;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Elledex.Module.Controllers
{
    public class IndexPopupCreateNewController : BusinessObjectDetailViewController<Task>
    {
        public SimpleAction CreateNewIndexPopup;
        public IndexPopupCreateNewController() : base()
        {
            CreateNewIndexPopup = new SimpleAction(this, "CreateNewIndexPopup", DevExpress.Persistent.Base.PredefinedCategory.ObjectsCreation) { Caption = "Neuen Index erstellen", ToolTip = "Legt einen neuen automatischen Index an" };
            CreateNewIndexPopup.Execute += CreateNewIndexPopup_Execute;
        }

        protected override void OnActivated()
        {
            base.OnActivated();
            try
            {
                const string actionID = nameof(IndexPopupCreateNewController) + ".Active";
                // The license name is compared case-insensitively against a fixed list of two
                // names. Any other value leaves the controller inactive, and its action with it.
                var active = GlobalConfig.Instance.LicenseName.EqualsAny(StringComparison.InvariantCultureIgnoreCase, new[] { "Northwind Holding AG", "Contoso Labs AG (Probe)" });
                Active.SetItemValue(actionID, active);
            }
            catch
            {
                // If reading the license fails in any way, the controller is switched off under
                // the same key rather than left active.
                Active.SetItemValue(nameof(IndexPopupCreateNewController) + ".Active", false);
            }
        }

        private void CreateNewIndexPopup_Execute(object sender, SimpleActionExecuteEventArgs e)
        {
            try
            {
                if (CurrentObject.Index3 == null)
                {
                    CurrentObject.Index3 = ObjectSpace.FirstOrDefault<Index3>(x => x.Name != null);
                }
                var idx = ObjectSpace.CreateObject<Index3>();
                // A null template with ignoreEmptyTemplateTxt true means the name comes only from
                // existing objects. When no Index3 name ends in digits, the fallback yields "-1".
                idx.Name = GetNextNumber(ObjectSpace, null, true);
                CurrentObject.Index3 = idx;
            }
            catch (Exception exc)
            {
                exc.ShowAndThrowUserFriendlyException("Der automatische Index konnte nicht erstellt werden.");
            }
        }

        private string GetNextNumber(IObjectSpace os, string templateTxt, bool ignoreEmptyTemplateTxt = false)
        {
            if (os == null)
            {
                return (string.IsNullOrWhiteSpace(templateTxt) && ignoreEmptyTemplateTxt is false) ? "" : $"{templateTxt}-1";
            }

            // AsEnumerable switches to in-memory evaluation so GetLastNumbetTxt can run on each
            // name. Endings too large for an int fail TryParse and are dropped. Example: names
            // IDX-009 and IDX-12 give 9 and 12, so IDX-12 wins.
            var highestNumbered = os.GetObjectsQuery<Index3>().Where(x => x.Name != null)
                        .AsEnumerable()
                        .Select(i => new { Name = i.Name, Ending = GetLastNumbetTxt(i.Name) }).Where(x => string.IsNullOrWhiteSpace(x.Ending) is false && int.TryParse(x.Ending, out int n))
                        .Select(x => new { Name = x.Name, Num = int.Parse(x.Ending), x.Ending })
                        .OrderByDescending(x => x.Num)
                        .FirstOrDefault();
            if (highestNumbered == null)
            {
                if (string.IsNullOrWhiteSpace(templateTxt) && ignoreEmptyTemplateTxt is false)
                {
                    return ""; 
                }
                var nrTxt = GetLastNumbetTxt(templateTxt ?? "");
                if (string.IsNullOrWhiteSpace(nrTxt))
                {
                    return $"{templateTxt}-1";
                }
                if (int.TryParse(nrTxt, out int nr) is false)
                {
                    return $"{templateTxt}-1";
                }
                nr++;
                // Keeps the template's prefix and pads the incremented number to the old digit
                // count, so "X-07" becomes "X-08". A wider result is not cut, so "X-99" becomes
                // "X-100".
                return (templateTxt ?? "").Substring(0, (templateTxt ?? "").Length - nrTxt.Length) + nr.ToString().PadLeft(nrTxt.Length, '0');
            }
            var start = highestNumbered.Name.Substring(0, highestNumbered.Name.Length - highestNumbered.Ending.Length);
            var next = highestNumbered.Num + 1;
            // The same rule is applied to the highest existing name: "IDX-12" gives "IDX-13", and
            // "A-009" gives "A-010".
            return $"{start}{next.ToString().PadLeft(highestNumbered.Ending.Length, '0')}";
        }

        internal static string GetLastNumbetTxt(string nrTxtInt)
        {
            if (string.IsNullOrWhiteSpace(nrTxtInt))
            {
                return "";
            }
            // Matches only the digit run at the very end, so "Rev2b" yields "" and "R10" yields
            // "10".
            var match = Regex.Match(nrTxtInt, @"(?<zahl>\d+)$");
            if(match.Success is false)
            {
                return "";
            }
            return match.Groups["zahl"].Value;
        }
    }
}
