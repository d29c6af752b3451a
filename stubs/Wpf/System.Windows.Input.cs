// Stand-in for the WPF keyboard members Elledex calls (System.Windows.Input Keyboard/Key): WPF is not in Mono,
// so the modifier state is read from Windows Forms (left and right keys are not told apart there).
using WinForms = System.Windows.Forms;

namespace System.Windows.Input
{
    // Key itself comes from WindowsBase (referenced by the framework), so only Keyboard stands in here.

    public static partial class Keyboard
    {
        public static bool IsKeyDown(Key key)
        {
            var modifiers = WinForms.Control.ModifierKeys;
            switch (key)
            {
                case Key.LeftShift:
                case Key.RightShift:
                    return (modifiers & WinForms.Keys.Shift) == WinForms.Keys.Shift;
                case Key.LeftCtrl:
                case Key.RightCtrl:
                    return (modifiers & WinForms.Keys.Control) == WinForms.Keys.Control;
                case Key.LeftAlt:
                case Key.RightAlt:
                    return (modifiers & WinForms.Keys.Alt) == WinForms.Keys.Alt;
                default:
                    return false;
            }
        }
    }
}
