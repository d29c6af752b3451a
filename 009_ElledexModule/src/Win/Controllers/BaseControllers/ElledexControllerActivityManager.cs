using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DevExpress.ExpressApp;
using Elledex.Module.BusinessObjects;
using Task = System.Threading.Tasks.Task;

namespace Elledex.Module.Win.Controllers.BaseControllers;

/// <summary>
/// Creates the activities (call records) the Win controllers start, and reaches the local phone
/// client (Elledex.Phone) that dials the numbers.
/// </summary>
public static class ElledexControllerActivityManager
{
    /// <summary>The phone client running on this machine.</summary>
    public static PhoneClient IPV7RunningClient { get; } = new PhoneClient();

    /// <summary>
    /// Creates an outgoing call record for the number, linked to the contact and the task entry
    /// when given (both are taken into the given object space). The caller saves and commits it.
    /// </summary>
    public static System.Threading.Tasks.Task<PhoneCall> CreateCallActivity(IObjectSpace objectSpace, string number, Contact contact = null, TaskEntry taskEntry = null)
    {
        // A task entry prepared for this call (e.g. by AddTaskEntryPhoneCall) brings its own call
        // record, which is completed instead of creating a second one.
        var entry = taskEntry is null ? null : objectSpace.GetObject(taskEntry);
        var phoneCall = entry?.PhoneCall ?? objectSpace.CreateObject<PhoneCall>();
        phoneCall.Number = number;
        phoneCall.Direction = EntryDirection.Outgoing;
        phoneCall.Date = DateTime.Now;
        if (contact != null)
            phoneCall.Contact = objectSpace.GetObject(contact);
        if (entry != null)
        {
            phoneCall.TaskEntry = entry;
            entry.PhoneCall = phoneCall;
        }
        return System.Threading.Tasks.Task.FromResult(phoneCall);
    }

    /// <summary>
    /// The local phone client. A number is handed over through the clipboard, which the running
    /// client watches; without a running client nothing is sent.
    /// </summary>
    public class PhoneClient
    {
        /// <summary>Process name of the phone client (Elledex.Phone.exe).</summary>
        public string ProcessName { get; set; } = "Elledex.Phone";

        /// <summary>How long <see cref="SendCopyToClipboard(string, bool)"/> waits for a client that is starting.</summary>
        public TimeSpan StartTimeout { get; set; } = TimeSpan.FromSeconds(15);

        /// <summary>True when a phone client process runs in this session.</summary>
        public bool IsRunning
        {
            get
            {
                var processes = Process.GetProcessesByName(ProcessName);
                try { return processes.Length > 0; }
                finally { foreach (var p in processes) p.Dispose(); }
            }
        }

        /// <summary>
        /// Hands the number to the running client; false when no client runs or the clipboard
        /// cannot be written.
        /// </summary>
        public bool SendCopyToClipboard(string number)
        {
            if (string.IsNullOrWhiteSpace(number) || !IsRunning)
                return false;
            return SetClipboardText(number);
        }

        /// <summary>
        /// Hands the number to the client; with <paramref name="waitForClient"/> it waits up to
        /// <see cref="StartTimeout"/> for a client that was just started.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> SendCopyToClipboard(string number, bool waitForClient)
        {
            if (!waitForClient)
                return SendCopyToClipboard(number);

            var until = DateTime.Now + StartTimeout;
            while (!IsRunning && DateTime.Now < until)
                await Task.Delay(250);
            return SendCopyToClipboard(number);
        }

        /// <summary>Starts the client from its program file; false when the file is missing or will not start.</summary>
        public bool CreateWindowFromPath(string exePath)
        {
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
                return false;
            try
            {
                using var process = Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exePath) });
                return process != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Shows a message about the phone client to the user.</summary>
        public void MessageBox(string message)
        {
            System.Windows.Forms.MessageBox.Show(message, "Elledex.Phone", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>The clipboard needs an STA thread; off such a thread the text is set from a helper STA thread.</summary>
        private static bool SetClipboardText(string text)
        {
            bool ok = false;
            void Set()
            {
                try { Clipboard.SetText(text); ok = true; }
                catch (Exception) { ok = false; }
            }

            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                Set();
                return ok;
            }
            var thread = new Thread(Set);
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return ok;
        }
    }
}
