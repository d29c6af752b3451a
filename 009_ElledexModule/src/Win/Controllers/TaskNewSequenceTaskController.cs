/*
 * Windows part of the sequence-task copy. It supplies the task entries currently visible in a
 * filtered grid and asks the user a Yes/No question about copying them.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Editors;
using DevExpress.XtraGrid.Views.Grid;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers
{
    public class TaskNewSequenceTaskController : TaskNewSequenceTaskControllerBase
    {
        protected override IEnumerable<TaskEntry> GetFilteredTaskEntries(ListPropertyEditor editor)
        {
            // Returns entries only when the nested list uses a grid with an active filter enabled.
            // In every other case the result is empty, so an unfiltered grid yields no entries.
            if (editor is not null)
            {
                var view = (editor.ListView.Editor as DevExpress.ExpressApp.Win.Editors.GridListEditor).GridView;

                if (view is not null && view.ActiveFilterEnabled)
                {
                    var entries = new List<TaskEntry>();
                    // Rows are read by index from 0 to RowCount-1 in the grid's current order. A
                    // row that isn't a TaskEntry is added as null.
                    for (var i = 0; i < view.RowCount; i++)
                    {
                        entries.Add(view.GetRow(i) as TaskEntry);
                    }

                    return entries;
                }
            }

            return [];
        }

        protected override bool ShowUserChoiceTaskEntriesToCopy(string message)
        {
            // No is the default button, so only an explicit Yes returns true.
            return WinFormExtensions.ShowMsgBox(message, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }
    }
}
