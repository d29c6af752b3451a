/*
 * Finds the native window handle of an Outlook Inspector so it can serve as an IWin32Window owner
 * or be brought to the front. TryCreate tries three ways in order. First it asks the COM object
 * for its window through IOleWindow. Next it looks for a top-level window with the inspector class
 * whose title starts with the inspector caption. Last it takes the foreground window, if that
 * window belongs to an OUTLOOK process. Each step swallows its exceptions and falls through, and
 * null means no handle was found. TrySetFocus then passes the handle to SetForegroundWindow.
 */
using NetOffice;
using NetOffice.OutlookApi;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Exception = System.Exception;

namespace Elledex.Mapi
{
    internal sealed class OutlookInspectorWindow : IWin32Window
    {
        /// <summary>
        /// Window class name that FindInspectorWindow compares against exactly.
        /// </summary>
        private const string InspectorWindowClass = "rctrl_renwnd32";

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        private OutlookInspectorWindow(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; }

        public static OutlookInspectorWindow TryCreate(Inspector inspector)
        {
            try
            {
                // GetWindow returns an HRESULT, and only 0 with a non-zero handle counts as
                // success.
                var windowAccessor = ((COMObject)inspector)?.UnderlyingObject as IOleWindow;
                if (windowAccessor != null && windowAccessor.GetWindow(out var hwnd) == 0 && hwnd != IntPtr.Zero)
                {
                    return new OutlookInspectorWindow(hwnd);
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // Fallback when the COM object does not expose IOleWindow: match by caption.
                var hwnd = FindInspectorWindow(((_Inspector)inspector)?.Caption);
                if (hwnd != IntPtr.Zero)
                {
                    return new OutlookInspectorWindow(hwnd);
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // Last resort, accepted only when the foreground window belongs to an Outlook
                // process.
                var foreground = GetForegroundWindow();
                if (foreground != IntPtr.Zero && IsOutlookWindow(foreground))
                {
                    return new OutlookInspectorWindow(foreground);
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Returns the first top-level window whose class matches and whose title starts with the
        /// caption, compared ordinally, or IntPtr.Zero. A null or empty caption returns Zero at
        /// once, since an empty prefix would match every inspector window.
        /// </summary>
        private static IntPtr FindInspectorWindow(string caption)
        {
            if (string.IsNullOrEmpty(caption))
            {
                return IntPtr.Zero;
            }

            var found = IntPtr.Zero;
            // A single 512-character buffer is reused for class and title, so longer titles are
            // truncated before the prefix test.
            var buffer = new StringBuilder(512);
            EnumWindows((hWnd, _) =>
            {
                buffer.Clear();
                if (GetClassName(hWnd, buffer, buffer.Capacity) <= 0)
                {
                    return true;
                }

                if (buffer.ToString() != InspectorWindowClass)
                {
                    return true;
                }

                buffer.Clear();
                if (GetWindowText(hWnd, buffer, buffer.Capacity) <= 0)
                {
                    return true;
                }

                if (!buffer.ToString().StartsWith(caption, StringComparison.Ordinal))
                {
                    return true;
                }

                found = hWnd;
                // Returning false stops EnumWindows once a match is found; true keeps enumerating.
                return false;
            }, IntPtr.Zero);

            return found;
        }

        /// <summary>
        /// Maps the window to its owning process and compares the process name to OUTLOOK, ignoring
        /// case; any lookup error counts as not Outlook.
        /// </summary>
        private static bool IsOutlookWindow(IntPtr hWnd)
        {
            try
            {
                GetWindowThreadProcessId(hWnd, out var processId);
                // The Process object is disposed right after its name is read.
                using var process = Process.GetProcessById((int)processId);
                return string.Equals(process.ProcessName, "OUTLOOK", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Standard OLE IOleWindow interface; PreserveSig makes GetWindow return its HRESULT
        /// instead of throwing.
        /// </summary>
        [ComImport]
        [Guid("00000114-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IOleWindow
        {
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int GetWindow(out IntPtr phwnd);
        }
    }

    internal static class OutlookInspectorExtensions
    {
        public static OutlookInspectorWindow TryCreateInspectorWindow(this Inspector inspector)
        {
            return OutlookInspectorWindow.TryCreate(inspector);
        }

        /// <summary>
        /// Brings the inspector window to the front. False when there is no window (null) or
        /// Windows refuses the switch.
        /// </summary>
        public static bool TrySetFocus(this OutlookInspectorWindow window)
        {
            // A Zero handle is rejected before SetForegroundWindow is called.
            if (window == null || window.Handle == IntPtr.Zero) return false;
            try
            {
                return SetForegroundWindow(window.Handle);
            }
            catch (Exception)
            {
                return false;
            }
        }

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
