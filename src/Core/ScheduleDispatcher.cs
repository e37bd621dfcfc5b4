/*
 * Polls the loaded backup instances on a fixed tick, checks each one's schedule to see whether it
 * is due, and starts due ones on the thread pool. Balloon notifications warn of upcoming runs
 * along the way. RunScheduleAsync drives the loop and asks IsJobDue and GetNextRunTime, which read
 * the same schedule fields in the same way. RunInstance does the work and writes the result back
 * both to the shared _instances list and to disk. Each instance's IsRunning flag is the shared
 * state that stops the loop, TriggerNow and RefreshInstance from starting or clobbering a running
 * job. The constructor must run first, since RunInstance calls back through the static Instance it
 * sets.
 */
using AutoBak2.FrontendEditors;
using AutoBak2.Forms.Controls;
using AutoBak2.Internals;
using AutoBak2.Models;
using AutoBak2.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using static AutoBak2.FrontendEditors.InstanceConfigurationManager;

namespace AutoBak2.Core
{
    public class ScheduleDispatcher
    {
        public enum SkipReason
        {
            DeviceOffline,
            InsufficientDiskSpace,
            AlreadyRunning,
            Inactive
        }

        /// <summary>
        /// Assigned by the constructor, so the most recently constructed dispatcher is the one
        /// every caller reaches.
        /// </summary>
        public static ScheduleDispatcher Instance { get; private set; }

        /// <summary>
        /// Instance names already warned in the current cycle, so each warning fires once per
        /// upcoming run rather than on every tick; both sets are cleared when the job starts.
        /// </summary>
        private readonly HashSet<string> _warned5Min = new();
        private readonly HashSet<string> _warned1Min = new();
        /// <summary>
        /// Names whose scheduling last threw, used so the error is logged once and not on every
        /// tick.
        /// </summary>
        private readonly HashSet<string> _failedToSchedule = new();
        private readonly object _runLock = new();
        private List<InstanceConfig> _instances = new();
        /// <summary>
        /// Delay between polls in milliseconds; a job can therefore start up to about one tick
        /// after it becomes due.
        /// </summary>
        private int DispatcherTickrate = 1000;

        public ScheduleDispatcher()
        {
            Instance = this;
            LoadInstances();
        }

        private void LoadInstances()
        {
            // A config file that fails to load is skipped silently and never joins the schedule
            // until the list is rebuilt.
            _instances.Clear();
            var files = InstanceConfigurationManager.ListAvailableInstances();
            foreach (var f in files)
            {
                try
                {
                    var instance = InstanceConfigurationManager.LoadInstance(f);
                    _instances.Add(instance);
                }
                catch { }
            }
        }

        /// <summary>
        /// Never returns, so callers start it and let it run for the application's lifetime;
        /// instances already running are left out of each pass.
        /// </summary>
        public async Task RunScheduleAsync()
        {
            while (true)
            {
                await Task.Delay(DispatcherTickrate);

                // Snapshot: prevents crash if the import creates new instances during the loop.
                foreach (var instance in _instances.Where(i => i.IsActive && !i.IsRunning).ToList())
                {
                    try
                    {
                        var schedule = ScheduleConfigurationManager.LoadSchedule(instance.AssignedSchedule);

                        // ── Pre-backup warnings (5 min / 1 min) ──
                        if (SettingsHandler.Current.ShowNotifications)
                        {
                            // Example: interval 30 minutes, last run 10:00, now 10:26. Next run is
                            // 10:30, so minsLeft is 4 and the 5-minute warning fires once.
                            var nextRun = GetNextRunTime(instance, schedule);
                            if (nextRun.HasValue)
                            {
                                double minsLeft = (nextRun.Value - DateTime.Now).TotalMinutes;
                                // Intervals shorter than a warning window would trigger that
                                // warning on almost every run, so it is suppressed. A 3-minute
                                // interval gets only the 1-minute warning; a 30-second one gets
                                // neither.
                                bool isUnder5MinInterval = schedule.ScheduleMode == "Interval" &&
                                                           GetIntervalSpan(schedule).TotalMinutes < 5;
                                bool isUnder1MinInterval = schedule.ScheduleMode == "Interval" &&
                                                           GetIntervalSpan(schedule).TotalMinutes < 1;

                                if (!isUnder5MinInterval && minsLeft <= 5 && minsLeft > 1 && !_warned5Min.Contains(instance.Name))
                                {
                                    NotifyBalloon("Backup soon", $"Job '{instance.Name}' starts in 5 minutes.");
                                    _warned5Min.Add(instance.Name);
                                }
                                if (!isUnder1MinInterval && minsLeft <= 1 && minsLeft > 0 && !_warned1Min.Contains(instance.Name))
                                {
                                    NotifyBalloon("Backup soon", $"Job '{instance.Name}' starts in 1 minute.");
                                    _warned1Min.Add(instance.Name);
                                }
                            }
                        }

                        // The run is started fire-and-forget. The next tick skips this instance
                        // only once RunInstance has set IsRunning, and RunInstance itself refuses
                        // a second start.
                        if (IsJobDue(instance, schedule))
                        {
                            if (SettingsHandler.Current.ShowNotifications)
                            {
                                NotifyBalloon("Backup running", $"Job '{instance.Name}' is running now.");
                            }

                            // Reset warn flags for next cycle
                            _warned5Min.Remove(instance.Name);
                            _warned1Min.Remove(instance.Name);

                            _ = Task.Run(() => RunInstance(instance));
                        }
                        // Reaching this line means the schedule loaded and was evaluated, so a
                        // later failure may be logged again.
                        _failedToSchedule.Remove(instance.Name);
                    }
                    catch (Exception ex)
                    {
                        // Don't let a single broken instance crash the whole loop; its error is
                        // logged once, until it schedules again.
                        if (_failedToSchedule.Add(instance.Name))
                            Logger.Error(instance.Name, $"Could not be scheduled: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Start and end bounds apply only when their mode is "DateTime" and a value is set;
        /// otherwise the window is open on that side.
        /// </summary>
        private bool IsJobDue(InstanceConfig instance, ScheduleConfig schedule)
        {
            DateTime now = DateTime.Now;

            if (schedule.StartTimeMode == "DateTime" && schedule.StartDateTime.HasValue)
                if (now < schedule.StartDateTime.Value) return false;

            if (schedule.EndTimeMode == "DateTime" && schedule.EndDateTime.HasValue)
                if (now > schedule.EndDateTime.Value) return false;

            if (schedule.ScheduleMode == "Interval")
            {
                // An interval job that has never run is due right away.
                if (!instance.LastRun.HasValue) return true;
                // An unrecognised unit falls back to hours, matching GetNextRunTime and
                // GetIntervalSpan.
                var interval = schedule.IntervalUnit switch
                {
                    "Minutes" => TimeSpan.FromMinutes(schedule.IntervalEvery),
                    "Hours" => TimeSpan.FromHours(schedule.IntervalEvery),
                    "Days" => TimeSpan.FromDays(schedule.IntervalEvery),
                    _ => TimeSpan.FromHours(schedule.IntervalEvery),
                };
                return (now - instance.LastRun.Value) >= interval;
            }
            else
            {
                // Any mode other than "Interval" is treated as weekday mode, and the day names are
                // matched against DayOfWeek.ToString(), such as "Monday".
                if (!schedule.WeekdayDays.Contains(now.DayOfWeek.ToString())) return false;
                TimeSpan targetTime = new TimeSpan(schedule.WeekdayAtHours, schedule.WeekdayAtMinutes, 0);
                if (now.TimeOfDay < targetTime) return false;
                // Runs at most once per day after the target time. Target 02:30 with a last run
                // today at 02:31 means not due; a last run yesterday means due from 02:30 today.
                if (instance.LastRun.HasValue &&
                    instance.LastRun.Value.Date == now.Date &&
                    instance.LastRun.Value.TimeOfDay >= targetTime)
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Runs the job to completion on the calling thread-pool thread; both the scheduler and
        /// TriggerNow reach it only through Task.Run.
        /// </summary>
        private async Task RunInstance(InstanceConfig instance, JobSource source = JobSource.Automatic)
        {
            // The check and the set happen under one lock, so a TriggerNow and a due tick arriving
            // together cannot both pass.
            lock (_runLock)
            {
                if (instance.IsRunning) return;
                instance.IsRunning = true;
            }
            try
            {
                var job = JobConfigurationManager.LoadJob(instance.AssignedJob);
                RetentionConfig? retention = null;
                if (instance.UseRetention)
                    retention = RetentionConfigurationManager.LoadRetention(instance.AssignedRetention);

                InstanceCard? card = null;
                // The card is looked up on the UI thread because the form's controls are read
                // there. Without a main form, card stays null and progress updates are dropped.
                MainForm.Instance?.Invoke(() =>
                {
                    card = MainForm.Instance.flowLayoutPanelInstances.Controls
                .OfType<InstanceCard>()
                .FirstOrDefault(c => c._config.Name == instance.Name);
                });

                IProgress<JobProgressData> progress = new Progress<JobProgressData>(data =>
                {
                    // A completed report resets the bar to 0 rather than leaving it full.
                    if (!data.IsComplete)
                        card?.UpdateProgress(data.ProgressPercentage);
                    else
                        card?.UpdateProgress(0);
                });

                JobExecutor.ExecuteJob(job, progress, CancellationToken.None, retention, false, source);

                // LastRun is set only on the success path. After a failure the previous value
                // remains, so an interval job is judged against its earlier run.
                instance.LastRun = DateTime.Now;
                instance.LastRunSuccess = true;
            }
            catch (Exception)
            {
                instance.LastRunSuccess = false;
            }
            finally
            {
                // The run result goes onto the object in _instances too, before the flag is
                // cleared, so a RefreshInstance during the run does not leave the job due again.
                var current = _instances.FirstOrDefault(i => i.Name == instance.Name);
                if (current != null) { current.LastRun = instance.LastRun; current.LastRunSuccess = instance.LastRunSuccess; }
                instance.IsRunning = false;
                // Looks the name up in _instances, which may hold a different object than this one
                // if RefreshInstance replaced it mid-run.
                Instance.SetInstanceRunning(instance.Name, false);

                try
                {
                    // Reloading from disk keeps any edits saved while the job ran and overwrites
                    // only the run fields; if the reload throws, the in-memory copy is saved
                    // instead.
                    var freshInstance = InstanceConfigurationManager.LoadInstance(instance.Name);
                    freshInstance.LastRun = instance.LastRun;
                    freshInstance.LastRunSuccess = instance.LastRunSuccess;
                    freshInstance.IsRunning = false;
                    InstanceConfigurationManager.SaveInstance(freshInstance, "stfu");
                }
                catch
                {
                    InstanceConfigurationManager.SaveInstance(instance, "stfu");
                }
            }
        }

        public bool IsInstanceRunning(string instanceName)
        {
            // Reads the dispatcher's own list, so instances absent from it report false.
            return _instances.Any(i => i.Name == instanceName && i.IsRunning);
        }
        /// <summary>
        /// Names not already in the list are ignored. IsRunning is carried over because it is
        /// runtime state and the freshly loaded object would otherwise lose it.
        /// </summary>
        public void RefreshInstance(string name)
        {
            var existing = _instances.FindIndex(i => i.Name == name);
            if (existing >= 0)
            {
                var wasRunning = _instances[existing].IsRunning;
                var fresh = InstanceConfigurationManager.LoadInstance(name);
                fresh.IsRunning = wasRunning;
                _instances[existing] = fresh;
            }
        }
        public List<string> GetRunningJobs()
        {
            return _instances
                .Where(i => i.IsRunning)
                .Select(i => i.Name)
                .ToList();
        }

        public void SetInstanceRunning(string name, bool isRunning)
        {
            var instance = _instances.FirstOrDefault(i => i.Name == name);
            if (instance != null) instance.IsRunning = isRunning;
        }

        /// <summary>
        /// An unknown name yields an already completed task. Otherwise the returned task finishes
        /// when the run does, or at once if the instance is already running.
        /// </summary>
        public Task TriggerNow(string instanceName)
        {
            var instance = _instances.FirstOrDefault(i => i.Name == instanceName);
            if (instance == null) return Task.CompletedTask;
            return Task.Run(() => RunInstance(instance, JobSource.SingleExecution));
        }

        /// <summary>
        /// Mirrors IsJobDue's rules. It returns the start time while before the window, null once
        /// past the end, and null in weekday mode when no matching day is found.
        /// </summary>
        private DateTime? GetNextRunTime(InstanceConfig instance, ScheduleConfig schedule)
        {
            var now = DateTime.Now;

            if (schedule.StartTimeMode == "DateTime" && schedule.StartDateTime.HasValue)
                if (now < schedule.StartDateTime.Value) return schedule.StartDateTime.Value;

            if (schedule.EndTimeMode == "DateTime" && schedule.EndDateTime.HasValue)
                if (now > schedule.EndDateTime.Value) return null;

            if (schedule.ScheduleMode == "Interval")
            {
                if (!instance.LastRun.HasValue) return now; // runs on first tick
                var interval = schedule.IntervalUnit switch
                {
                    "Minutes" => TimeSpan.FromMinutes(schedule.IntervalEvery),
                    "Hours" => TimeSpan.FromHours(schedule.IntervalEvery),
                    "Days" => TimeSpan.FromDays(schedule.IntervalEvery),
                    _ => TimeSpan.FromHours(schedule.IntervalEvery),
                };
                return instance.LastRun.Value + interval;
            }
            else
            {
                TimeSpan targetTime = new TimeSpan(schedule.WeekdayAtHours, schedule.WeekdayAtMinutes, 0);
                // Eight days covers today through the same weekday next week. Example: only Monday
                // selected, target 09:00, now Monday 10:00. Day 0 is already past, so day 7, next
                // Monday 09:00, is returned.
                for (int i = 0; i < 8; i++)
                {
                    var candidate = now.Date.AddDays(i) + targetTime;
                    if (candidate <= now) continue;
                    if (!schedule.WeekdayDays.Contains(candidate.DayOfWeek.ToString())) continue;
                    if (instance.LastRun.HasValue &&
                        instance.LastRun.Value.Date == candidate.Date &&
                        instance.LastRun.Value.TimeOfDay >= targetTime) continue;
                    return candidate;
                }
                return null;
            }
        }

        private TimeSpan GetIntervalSpan(ScheduleConfig schedule)
        {
            return schedule.IntervalUnit switch
            {
                "Minutes" => TimeSpan.FromMinutes(schedule.IntervalEvery),
                "Hours" => TimeSpan.FromHours(schedule.IntervalEvery),
                "Days" => TimeSpan.FromDays(schedule.IntervalEvery),
                _ => TimeSpan.FromHours(schedule.IntervalEvery),
            };
        }

        private void NotifyBalloon(string title, string text)
        {
            var icon = MainForm.Instance?.GetNotifyIcon();
            if (icon == null) return;
            // BeginInvoke posts the update to the UI thread without waiting; the balloon is
            // requested for 5000 ms.
            MainForm.Instance!.BeginInvoke(() =>
            {
                icon.BalloonTipTitle = title;
                icon.BalloonTipText = text;
                icon.ShowBalloonTip(5000);
            });
        }
    }
}
