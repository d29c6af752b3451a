// Stand-in for the DevExpress XAF WinForms messaging (DevExpress.ExpressApp.Win.Core): only the members Elledex calls.
using System;
using System.Windows.Forms;

namespace DevExpress.ExpressApp.Win.Core
{
    /// <summary>Shows message boxes for the WinForms application.</summary>
    public partial class Messaging
    {
        private static Messaging defaultMessaging;

        /// <summary>The shared instance used when none is configured.</summary>
        public static Messaging DefaultMessaging
        {
            get => defaultMessaging ??= new Messaging();
            set => defaultMessaging = value;
        }

        public virtual DialogResult Show(string message, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(message, caption, buttons, icon);
        }

        public DialogResult Show(string message, string caption)
        {
            return Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.None);
        }

        public virtual void ShowException(string message)
        {
            Show(message, System.Windows.Forms.Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public void ShowException(Exception exception)
        {
            ShowException(exception?.Message);
        }
    }
}
