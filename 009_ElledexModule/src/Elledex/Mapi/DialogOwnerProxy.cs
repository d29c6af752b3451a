using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Elledex.Mapi
{
    /// <summary>
    /// Small invisible window placed over a foreign (e.g. Outlook) window, used as the owner of a
    /// dialog on setups whose screens have different DPI: the dialog then opens on the screen and in
    /// front of that window.
    /// </summary>
    internal sealed class DialogOwnerProxy : Form
    {
        private const int MDT_EFFECTIVE_DPI = 0;
        private const uint MONITOR_DEFAULTTONEAREST = 2;

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(POINT pt, uint dwFlags);

        [DllImport("shcore.dll")]
        private static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X, Y; }

        private readonly IntPtr ownerHandle;

        public DialogOwnerProxy(IntPtr ownerHandle)
        {
            this.ownerHandle = ownerHandle;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Opacity = 0;
            Size = new Size(1, 1);
            TopMost = true;
        }

        /// <summary>
        /// True when at least two screens report a different DPI. False with one screen, or when the
        /// DPI cannot be read (e.g. before Windows 8.1).
        /// </summary>
        public static bool IsMixedDpi()
        {
            try
            {
                uint? first = null;
                foreach (var screen in Screen.AllScreens)
                {
                    var center = new POINT { X = screen.Bounds.Left + screen.Bounds.Width / 2, Y = screen.Bounds.Top + screen.Bounds.Height / 2 };
                    var monitor = MonitorFromPoint(center, MONITOR_DEFAULTTONEAREST);
                    if (monitor == IntPtr.Zero || GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, out var dpiX, out _) != 0)
                        return false;
                    if (first is null)
                        first = dpiX;
                    else if (first.Value != dpiX)
                        return true;
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
            }
            return false;
        }

        /// <summary>Moves the proxy to the centre of the owner window before it is shown.</summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (ownerHandle != IntPtr.Zero && GetWindowRect(ownerHandle, out var rect))
            {
                Location = new Point(rect.Left + (rect.Right - rect.Left) / 2, rect.Top + (rect.Bottom - rect.Top) / 2);
            }
        }

        /// <summary>Puts the proxy in front, so a dialog owned by it opens in front as well.</summary>
        public void BringToForeground()
        {
            if (!IsHandleCreated) return;
            Activate();
            SetForegroundWindow(Handle);
        }
    }
}
