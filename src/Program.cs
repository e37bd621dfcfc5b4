using System;
using System.Threading;
using System.Windows.Forms;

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

            using var mutex = new Mutex(true,
                @"AutoBak2_SingleInstance_{8F3A1C90-2B4D-4E77-9A6F-AB12CD34EF56}", out bool createdNew);

            // Another copy holds the mutex: wake it so it shows its window, then exit.
            if (!createdNew)
            {
                _wakeEvent.Set();
                return;
            }

            ApplicationConfiguration.Initialize();

            // Background waiter that lets second-instance launches wake this process
            new Thread(() =>
            {
                while (true)
                {
                    _wakeEvent.WaitOne(); // signaled by new instance
                    // With no form yet, the wake is lost, as the auto-reset event is already
                    // consumed.
                    MainForm.Instance?.BeginInvoke(new MethodInvoker(() =>
                        MainForm.Instance?.ShowFromTray()));
                }
            })
            { IsBackground = true }.Start();

            Application.Run(new MainForm());
            // Keeps the mutex referenced until the message loop ends, so ownership lasts the whole
            // run.
            GC.KeepAlive(mutex);
        }
    }
}
