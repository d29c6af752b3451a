/*
 * Starts an external program described by a global configuration string, filling its argument
 * placeholders from the current object. The action is active only when that string is not blank.
 * On execute, the string is split into an exe path and arguments. Each {Name} placeholder is then
 * replaced from GetPropertiesList. An optional {ActivityEntries["format"]} placeholder is expanded
 * once per entry from GetSelectedEntries.
 */
using Elledex.Module.BusinessObjects;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using Elledex.Extensions;
using Elledex.Module.Controllers.BaseControllers;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Identity.Client.Extensions.Msal;
using Process = System.Diagnostics.Process;


namespace Elledex.Module.Win.Controllers.BaseControllers;

public abstract class ProcessStartControllerBaseWin<TObjectType> : BusinessObjectViewController<TObjectType> where TObjectType : class
{
    public SimpleAction ProcessStartAction;
    public const string deactivatedActionKeyNoConfig = "NoConfig";
    public const string deactivatedActionKeyWrongConfig = "WrongConfig";
    
    public ProcessStartControllerBaseWin()
    {
        // Limited to root views. The action below needs exactly one selected object.
        TargetViewNesting = Nesting.Root;

        ProcessStartAction = new SimpleAction(this, this.GetActionID("ProcessStartAction"), PredefinedCategory.View)
        {
            Caption = "Ausführen",
            ImageName = "Icon_Export"
        };
        ProcessStartAction.Execute += ProcessStart_Execute;
        ProcessStartAction.SelectionDependencyType = SelectionDependencyType.RequireSingleObject;
    }

    /// <summary>
    /// With this default, an ActivityEntries placeholder expands to an empty string.
    /// </summary>
    protected virtual List<List<(string Name, string Value)>> GetSelectedEntries()
    {
        return new List<List<(string Name, string Value)>>();
    }

    protected override void OnActivated()
    {
        base.OnActivated();
        // A blank config deactivates the action under the NoConfig key.
        Actions.SetActiveForKey(GlobalConfigOption().IsNotEmptyOrWhiteSpace(), deactivatedActionKeyNoConfig);
    }
    protected abstract List<(string Name, string Value)> GetPropertiesList();
    
    protected abstract string GlobalConfigOption();
    
    void ProcessStart_Execute(object sender, SimpleActionExecuteEventArgs e)
    {
        var args = "";
        try
        {
            // Allgemeines Regex-Muster (groß/klein egal) und Gruppen, in die die dem Muster entsprechenden Textteile im Quelltext gespeichert werden
            var r = new Regex(@"(?'path'.+(exe|EXE))( (?'args'.+)){0,1}");
            // Schauen, ob der gesuchte Text im Quelltext vorkommt
            var m = r.Match(GlobalConfigOption());
            // Falls er vorkommt, wollen wir die Inhalte aus den Gruppen holen
            if (m.Success)
            {
                // The greedy path group ends at the last "exe" or "EXE" in the string, and
                // everything after the following space becomes the arguments.
                var path = m.Groups["path"].Value;
                var arguments = m.Groups["args"].Value;
                
                var properties = GetPropertiesList();

                
                // Example: for the arguments --id {Id} {ActivityEntries["-e {Name}"]} the format
                // is -e {Name}. Only the first match is used.
                var arrayRegex =  new Regex("\\{ActivityEntries\\[\"(?'format'[^\"]+)\"\\]\\}");
                var arrayM = arrayRegex.Match(arguments);
                if (arrayM.Success)
                {
                    // The marker hides the format's own placeholders, such as {Name}, from the
                    // per-object replacement loop below.
                    arguments = arguments.Replace(arrayM.Value, ".NTRIES\u0003");
                }

                // Continuing the example: with Id = 42, the arguments become --id 42 followed by
                // the marker.
                foreach (var prop in properties)
                {
                    arguments = arguments.Replace("{" + prop.Name + "}", prop.Value);
                }

                if (arrayM.Success)
                {
                    string format = arrayM.Groups["format"].Value;
                    // Two entries with Name A and B give -e A -e B, joined by spaces. Null values
                    // become empty, and each piece is trimmed.
                    string arrayValues = string.Join(" ", GetSelectedEntries().Select(entryProps =>
                    {
                        string entryString = format;
                        foreach (var prop in entryProps)
                        {
                            entryString = entryString.Replace("{" + prop.Name + "}", prop.Value ?? "");
                        }
                        return entryString.Trim();
                    }, true));
                    arguments = arguments.Replace(".NTRIES\u0003",arrayValues);
                }
                
                // Kept so the error message can show the expanded arguments if Process.Start
                // throws.
                args = arguments;
                Process.Start(path, arguments);
            }
            else
            {
                // No exe path was found. Nothing in this class enables the action again.
                Actions.SetEnabledForKey(false, deactivatedActionKeyWrongConfig);
            }
        }
        catch (Exception ex)
        {
            // The explanatory text with the arguments appears only when arguments were built.
            // Otherwise the caption is empty.
            ex.ShowWithoutThrowException(this.Application,(args.IsNotEmptyOrWhiteSpace() ? ("Fehler bei der Ausführung\n\nBitte wenden Sie sich an Ihren Administrator.\n\nArguments: " + args) : ""));
        }
    }
}
