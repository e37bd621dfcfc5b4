/*
 * Builds the window and the tray icon, then loads settings and adds a file log sink when that is
 * enabled. It adds a card for each stored instance, applies the theme and starts the schedule
 * dispatcher on a background task. StartInTray keeps the window hidden through SetVisibleCore
 * until the tray icon is double-clicked. Closing the form unhooks the theme event and removes the
 * tray icon.
 */
using AutoBak2.Core;
using AutoBak2.FrontendEditors;
using AutoBak2.Forms.Controls;
using AutoBak2.Internals;
using AutoBak2.Theme;
using AutoBak2.Utils;
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AutoBak2
{
    /// <summary>
    /// The main window: one card per backup instance, and the tray icon. Creating it starts the
    /// settings, the log file, the theme and the schedule dispatcher.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Set in the constructor and cleared on close, but only by the same form.
        /// </summary>
        public static MainForm? Instance { get; private set; }

        public readonly FlowLayoutPanel flowLayoutPanelInstances;
        private readonly NotifyIcon _notifyIcon;
        // While set, the window stays hidden in the tray until ShowFromTray.
        private bool _startHidden;

        public MainForm()
        {
            Instance = this;
            Text = "AutoBak2";
            ClientSize = new Size(560, 420);

            flowLayoutPanelInstances = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
            };
            Controls.Add(flowLayoutPanelInstances);

            _notifyIcon = new NotifyIcon { Icon = SystemIcons.Application, Text = "AutoBak2", Visible = true };
            _notifyIcon.DoubleClick += (_, _) => ShowFromTray();

            // Loaded first because the log sink and StartInTray below read
            // SettingsHandler.Current.
            SettingsHandler.Load();
            var settings = SettingsHandler.Current;
            if (settings.LogToFile)
                Logger.AddSink(new FileLogSink(string.IsNullOrWhiteSpace(settings.LogPath)
                    ? Path.Combine(SettingsHandler.GetLogPath(), "AutoBak2.log")
                    : settings.LogPath));

            // An instance that fails to load gets no card, and the rest still load.
            foreach (var name in InstanceConfigurationManager.ListAvailableInstances())
            {
                try
                {
                    flowLayoutPanelInstances.Controls.Add(new InstanceCard(InstanceConfigurationManager.LoadInstance(name)));
                }
                catch { }
            }

            // Applied after the cards are added, and applied again whenever ThemeManager raises
            // ThemeChanged.
            ThemeManager.InitializeFromDisk();
            ThemeManager.ApplyTo(this);
            ThemeManager.ThemeChanged += OnThemeChanged;

            _startHidden = settings.StartInTray;
            // The dispatcher reaches the window through Invoke, which needs a handle even while
            // the window is hidden in the tray.
            CreateHandle();

            var dispatcher = new ScheduleDispatcher();
            // The schedule loop runs on the thread pool and is not awaited.
            _ = Task.Run(dispatcher.RunScheduleAsync);
            // Active instances marked RunOnStartup are triggered once here, without waiting for
            // their results.
            foreach (var card in flowLayoutPanelInstances.Controls.OfType<InstanceCard>())
                if (card._config.IsActive && card._config.RunOnStartup)
                    _ = dispatcher.TriggerNow(card._config.Name);
        }

        public NotifyIcon GetNotifyIcon() => _notifyIcon;

        public void ShowFromTray()
        {
            // Cleared first, otherwise Show would pass through SetVisibleCore and the window would
            // stay hidden.
            _startHidden = false;
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        protected override void SetVisibleCore(bool value)
        {
            // While _startHidden is set, any request to show turns into a hide.
            base.SetVisibleCore(value && !_startHidden);
        }

        private void OnThemeChanged(object? sender, EventArgs e) => ThemeManager.ApplyTo(this);

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // ThemeChanged is static, so without unsubscribing it would keep calling into this
            // closed form.
            ThemeManager.ThemeChanged -= OnThemeChanged;
            // Hidden before it is disposed, so the icon leaves the notification area.
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            if (Instance == this) Instance = null;
            base.OnFormClosed(e);
        }
    }
}
