/*
 * Creates progress views for the Windows UI. Each Create builds a WaitForm owned by the current
 * application's main window, or with a null owner when no application is set, and wraps it in an
 * adapter. The adapter shows each reported message under a fixed "Bitte warten" heading and
 * disposes the form when it is itself disposed, so whoever holds the returned view owns the form.
 */
using Elledex.Module.Services;
using Elledex.Module.Win.Forms;

namespace Elledex.Module.Win.Services {
    /// <summary>
    /// Factory-Klasse für die Fortschrittsanzeige.
    /// </summary>
    public class WinProgressViewFactory : IProgressViewFactory {
        #region private fields
        /// <summary>
        /// Read on every Create, so the main window current at that moment is used rather than the
        /// one present at construction.
        /// </summary>
        private readonly IApplicationProvider applicationProvider;
        #endregion

        #region constructors
        public WinProgressViewFactory( IApplicationProvider applicationProvider ) {
            this.applicationProvider = applicationProvider;
        }
        #endregion

        #region public methods
        public IProgressView Create() {
            var waitForm = new WaitForm( applicationProvider.Application?.MainWindow );
            return new WaitFormProgressView( waitForm );
        }
        #endregion

        #region adaptor
        /// <summary>
        /// Adapterklasse, die die WaitForm in das IProgressView-Interface übersetzt.
        /// </summary>
        private sealed class WaitFormProgressView : IProgressView {
            #region private fields
            private readonly WaitForm waitForm;
            #endregion

            #region constructors
            public WaitFormProgressView( WaitForm waitForm ) {
                this.waitForm = waitForm;
            }
            #endregion

            #region public members
            public void Report( ProgressInfo value ) {
                waitForm.SetText( "Bitte warten", value.Message, true );
            }

            public void Dispose() {
                waitForm.Dispose();
            }
            #endregion
        }
        #endregion
    }
}
