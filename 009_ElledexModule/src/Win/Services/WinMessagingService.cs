/*
 * Shows yes/no, two-or-three-choice and information message boxes through XtraMessageBox. The
 * dialogs are modal and run synchronously, so the answers come back as tasks that are already
 * completed. Every dialog goes through ShowRaised, which queues RaiseModalDialog so that the
 * newest visible modal form is brought to the front once the dialog is pumping messages.
 */
using DevExpress.XtraEditors;
using Elledex.Module.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Elledex.Module.Win.Services {
    public class WinMessagingService : IMessagingService {
        public Task<bool> GetUserChoiceAsync( string message, string caption = "Elledex" ) {
            var dialogResult = ShowRaised( () => XtraMessageBox.Show( message, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question ) );
            return Task.FromResult( dialogResult == DialogResult.Yes );
        }

        public Task<string?> GetUserChoiceAsync( string message, string caption, IReadOnlyList<string> options ) {
            ArgumentNullException.ThrowIfNull( options );
            int optionCount = options.Count;
            if( optionCount < 2 || optionCount > 3 ) {
                throw new ArgumentOutOfRangeException( nameof( options ), options.Count, "Zwei oder drei Antworten." );
            }
            // Options map by position onto Yes, No and Cancel, and the Showing handler replaces
            // those button captions with the option texts.
            var buttons = options.Count == 2
                ? new[] { DialogResult.Yes, DialogResult.No }
                : new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
            var args = new XtraMessageBoxArgs( null, message, caption, buttons, SystemIcons.Question, 0 );
            args.Showing += ( _, e ) => {
                for( int i = 0; i < options.Count; i++ ) {
                    e.Buttons[ buttons[ i ] ].Text = options[ i ];
                }
            };
            var dialogResult = ShowRaised( () => XtraMessageBox.Show( args ) );
            // Maps the result back to its option by position: with three options, Cancel gives
            // index 2 and the third text. A result that is not one of the buttons gives -1 and so
            // null.
            int chosenIndex = Array.IndexOf( buttons, dialogResult );
            return Task.FromResult<string?>( chosenIndex < 0 ? null : options[ chosenIndex ] );
        }

        public void ShowInfoBox( string message, string caption = "Elledex" ) {
            ShowRaised( () => XtraMessageBox.Show( message, caption, MessageBoxButtons.OK, MessageBoxIcon.Information ) );
        }

        /// <summary>
        /// Hebt den modalen Dialog in den Vordergrund, sobald die Nachrichtenschleife
        /// den vorgemerkten Aufruf abarbeitet.
        /// </summary>
        private static DialogResult ShowRaised( Func<DialogResult> show ) {
            // Post only queues the call, so it runs after show has created the dialog and its
            // message loop processes the queue; with no synchronization context nothing is raised.
            SynchronizationContext.Current?.Post( _ => RaiseModalDialog(), null );
            return show();
        }

        private static void RaiseModalDialog() {
            var forms = Application.OpenForms;
            // Walks the open forms from last to first, so the most recently opened visible modal
            // form is the one raised.
            for( int i = forms.Count - 1; i >= 0; i-- ) {
                var form = forms[ i ];
                if( form.Modal && form.Visible ) {
                    // Setting TopMost on and then off lifts the form above other windows without
                    // leaving it permanently topmost.
                    form.TopMost = true;
                    form.TopMost = false;
                    form.Activate();
                    return;
                }
            }
        }
    }
}
