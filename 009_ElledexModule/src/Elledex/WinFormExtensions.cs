using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Elledex;

/// <summary>
/// WinForms helpers: message boxes and bringing application windows to the front.
/// </summary>
public static class WinFormExtensions
{
    public const string MessageBoxCaption = "Elledex";

    /// <summary>
    /// Shows the text in a message box captioned "Elledex" and returns the user's choice.
    /// </summary>
    public static DialogResult ShowMsgBox(this string message, MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.Information, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
        => MessageBox.Show(message ?? string.Empty, MessageBoxCaption, buttons, icon, defaultButton);

    /// <summary>
    /// Brings the main window of the first running process with that name to the front.
    /// Returns false when no such process with a window runs or the call fails.
    /// </summary>
    public static bool TrySetApplicationFocus(string processName, bool restore = true)
    {
        try
        {
            foreach (var process in Process.GetProcessesByName(processName))
            {
                IntPtr handle = process.MainWindowHandle;
                if (handle == IntPtr.Zero) continue;
                if (restore && IsIconic(handle))
                {
                    ShowWindow(handle, SW_RESTORE);
                }
                return SetForegroundWindow(handle);
            }
        }
        catch (Exception)
        {
            // No access to the process or no window manager: the focus simply stays where it is.
        }
        return false;
    }

    /// <summary>
    /// Brings Outlook's main window to the front; with restore a minimised window is restored first.
    /// </summary>
    public static bool TrySetOutlookApplicationFocus(bool restore = true) => TrySetApplicationFocus("OUTLOOK", restore);

    private const int SW_RESTORE = 9;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hWnd);
}
