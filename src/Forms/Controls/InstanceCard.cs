using AutoBak2.Core;
using AutoBak2.Models;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AutoBak2.Forms.Controls
{
    /// <summary>
    /// One backup instance on the main window: its name, job, schedule, last result, progress and
    /// a button that runs it by hand.
    /// </summary>
    public sealed class InstanceCard : UserControl
    {
        public readonly InstanceConfig _config;
        private readonly ProgressBar _progressBar;

        public InstanceCard(InstanceConfig config)
        {
            _config = config;
            Size = new Size(520, 100);
            BorderStyle = BorderStyle.FixedSingle;
            Margin = new Padding(6);

            string lastRun = config.LastRun.HasValue
                ? $"Last run: {config.LastRun:g} ({(config.LastRunSuccess ? "succeeded" : "failed")})"
                : "Last run: never";
            var title = new Label { Left = 8, Top = 6, Width = 380, Text = config.Name, Font = new Font(Font, FontStyle.Bold) };
            var details = new Label { Left = 8, Top = 28, Width = 380, Text = $"Job: {config.AssignedJob}    Schedule: {config.AssignedSchedule}" };
            var result = new Label { Left = 8, Top = 50, Width = 380, Text = lastRun };
            _progressBar = new ProgressBar { Left = 8, Top = 74, Width = 500, Height = 16 };
            var runNow = new Button { Left = 408, Top = 8, Width = 100, Text = "Run now" };
            runNow.Click += (_, _) => ScheduleDispatcher.Instance.TriggerNow(_config.Name);

            Controls.AddRange(new Control[] { title, details, result, runNow, _progressBar });
        }

        /// <summary>
        /// Callable from worker threads: re-posts to the UI thread without waiting.
        /// </summary>
        public void UpdateProgress(int percentage)
        {
            if (InvokeRequired) { BeginInvoke(new Action(() => UpdateProgress(percentage))); return; }
            _progressBar.Value = Math.Max(0, Math.Min(100, percentage));
        }
    }
}
