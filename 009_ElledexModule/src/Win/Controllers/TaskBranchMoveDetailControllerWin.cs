/*
 * Asks for the branch-move detail confirmation in a Yes/No message box with No as the default,
 * returning true only for Yes.
 */
using Elledex.Extensions;
using Elledex.Module.Controllers;
using System.Windows.Forms;

namespace Elledex.Module.Win.Controllers
{
    public class TaskBranchMoveDetailControllerWin : TaskBranchMoveDetailController
    {
        protected override bool Confirm(string message)
        {

            return message.ShowMsgBox(MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }
    }
}
