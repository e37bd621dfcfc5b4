/*
 * Runs the app as a single instance: a second launch only signals a named wake event and exits.
 * The first instance runs a licence check, starts a background thread that brings the main form
 * back from the tray whenever the event is signalled, and then runs the main form. The licence
 * check runs asynchronously while Main pumps Windows messages by hand, so that the activation
 * prompt posted to the UI context can be shown.
 */
using System;
using System.Configuration;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AutoBak2.Forms;
using AutoBak2.LiSeClient;
using AutoBak2.Utils;

namespace AutoBak2
{
    internal static class Program
    {
        public static uint WM_SHOWAUTOBAK;
        private static EventWaitHandle? _wakeEvent;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint RegisterWindowMessage(string lpString);

        [STAThread]
        static void Main()
        {
            WM_SHOWAUTOBAK = RegisterWindowMessage("AutoBak2_ShowExistingInstance");

            // Named handshake: if already running, just signal wake and exit.
            _wakeEvent = new EventWaitHandle(false, EventResetMode.AutoReset,
                @"AutoBak2_WakeEvent_{8F3A1C90-2B4D-4E77-9A6F-AB12CD34EF56}", out _);

            // Passing true asks for initial ownership; createdNew is false when another process
            // already holds this named mutex.
            using var mutex = new Mutex(true,
                @"AutoBak2_SingleInstance_{8F3A1C90-2B4D-4E77-9A6F-AB12CD34EF56}", out bool createdNew);

            if (!createdNew)
            {
                // The event is auto-reset, so each Set releases the waiter thread in the running
                // instance once.
                _wakeEvent.Set();
                return;
            }

            ApplicationConfiguration.Initialize();

            // The licence gate: the program runs only with a key that the licence server accepts.
            // The activation form is shown on this thread, which pumps messages while it waits.
            var licenseOptions = new LiSeGateOptions
            {
                BaseUri = new Uri(ConfigurationManager.AppSettings["LicenseServerUri"])
            };
            // Post on this context queues a message to this thread, which runs only while the loop
            // below calls DoEvents.
            var ui = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(ui);
            var gate = LiSeGate.EnsureValidAsync(licenseOptions, appName =>
            {
                var key = new TaskCompletionSource<string>();
                ui.Post(_ => key.SetResult(ActivationForm.Prompt(licenseOptions, appName)), null);
                return key.Task;
            });
            // Main cannot await, and blocking on the task would stop the message pump the prompt
            // needs, so it polls every 10 ms instead.
            while (!gate.IsCompleted)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            try
            {
                // A false result means no accepted key, so the app exits without a message;
                // GetResult rethrows the task's own exception.
                if (!gate.GetAwaiter().GetResult()) return;
            }
            catch (Exception ex)
            {
                MessageHandler.DisplayErrorBox("License check", $"The license could not be checked: {ex.Message}");
                return;
            }

            // Background waiter that lets second-instance launches wake this process
            new Thread(() =>
            {
                while (true)
                {
                    _wakeEvent.WaitOne(); // signaled by new instance
                    // Instance can be null before the form exists; BeginInvoke moves ShowFromTray
                    // onto the UI thread.
                    MainForm.Instance?.BeginInvoke(new MethodInvoker(() =>
                        MainForm.Instance?.ShowFromTray()));
                }
            })
            { IsBackground = true }.Start();

            Application.Run(new MainForm());
            // Keeps the mutex reachable until Run returns, so the single-instance lock lasts for
            // the whole session.
            GC.KeepAlive(mutex);
        }
    }
}
