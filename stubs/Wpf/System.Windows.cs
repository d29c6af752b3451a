// Stand-in for the WPF members Elledex calls (System.Windows MessageBox and Clipboard): WPF is not in Mono,
// so these delegate to Windows Forms.
using WinForms = System.Windows.Forms;

namespace System.Windows
{
    public enum MessageBoxButton
    {
        OK = 0,
        OKCancel = 1,
        YesNoCancel = 3,
        YesNo = 4
    }

    public enum MessageBoxImage
    {
        None = 0,
        Error = 16,
        Question = 32,
        Warning = 48,
        Information = 64
    }

    public enum MessageBoxResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Yes = 6,
        No = 7
    }

    public static partial class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText) => Show(messageBoxText, string.Empty);

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        {
            // The numbers of both enum sets are Win32's MB_* / ID* values, so they map one to one.
            var result = WinForms.MessageBox.Show(messageBoxText, caption, (WinForms.MessageBoxButtons)(int)button, (WinForms.MessageBoxIcon)(int)icon);
            return (MessageBoxResult)(int)result;
        }
    }

    public static partial class Clipboard
    {
        public static void SetText(string text) => WinForms.Clipboard.SetText(text);

        public static string GetText() => WinForms.Clipboard.GetText();
    }
}
