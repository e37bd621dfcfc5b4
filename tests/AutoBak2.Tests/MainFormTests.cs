/*
 * Tests the main window end to end against the temporary data folder that TestEnv controls. Each
 * test resets that folder, writes the instance, job, schedule or settings files it needs, and only
 * then opens the window through WindowHost, so the window finds those files. Any read or action on
 * a control goes through host.Ui, which runs it on the window's own thread. Results that arrive
 * later from background work are polled with WaitUntil.
 */
using AutoBak2.Forms.Controls;
using AutoBak2.Internals;
using AutoBak2.Models;
using AutoBak2.Theme;
using System.Windows.Forms;
using Xunit;

namespace AutoBak2.Tests;

public class MainFormTests
{
    /// <summary>
    /// Cross-thread checks are on, so the controls are enumerated inside Ui, and ToArray finishes
    /// that enumeration before returning.
    /// </summary>
    private static InstanceCard[] Cards(WindowHost host) =>
        host.Ui(() => host.Form.flowLayoutPanelInstances.Controls.OfType<InstanceCard>().ToArray());

    [Fact]
    public void The_window_shows_one_card_per_instance_file_and_skips_a_broken_one()
    {
        TestEnv.Reset();
        TestEnv.AddInstance("first");
        TestEnv.AddInstance("second");
        // The unreadable file sits beside the two valid ones, and only those two names are
        // expected.
        File.WriteAllText(Path.Combine(SettingsHandler.GetDataPath(), "instances", "broken.json"), "{ not json");

        using var host = new WindowHost();

        // Names are sorted so the order in which files are loaded does not matter.
        Assert.Equal(new[] { "first", "second" }, Cards(host).Select(c => c._config.Name).OrderBy(n => n));
    }

    [Fact]
    public void Progress_from_a_worker_thread_reaches_the_bar()
    {
        TestEnv.Reset();
        TestEnv.AddInstance("progress");
        using var host = new WindowHost();
        var card = Cards(host).Single();

        // The call comes from a pool thread, so the card must marshal it itself; the bar is polled
        // because the value can arrive later.
        Task.Run(() => card.UpdateProgress(40)).Wait();

        TestEnv.WaitUntil(() => host.Ui(() => card.Controls.OfType<ProgressBar>().Single().Value) == 40);
    }

    [Fact]
    public void Run_now_runs_the_instance_job_through_the_dispatcher()
    {
        TestEnv.Reset();
        var job = TestEnv.AddJob("manual");
        TestEnv.AddInstance("manual");
        using var host = new WindowHost();
        var card = Cards(host).Single();

        // Ui needs a result, so the lambda returns 0.
        host.Ui(() => { card.Controls.OfType<Button>().Single(b => b.Text == "Run now").PerformClick(); return 0; });

        // Load gives null while the file is being written, so that counts as not yet.
        TestEnv.WaitUntil(() => TestEnv.Load("manual")?.LastRunSuccess == true);
        Assert.Single(TestEnv.Versions(job));
    }

    [Fact]
    public void Start_in_tray_keeps_the_window_hidden_until_shown_from_the_tray()
    {
        TestEnv.Reset(new AutoBak2Settings { StartInTray = true });
        using var host = new WindowHost();

        // The fixed wait gives the window time to appear if it were going to.
        Thread.Sleep(500);
        Assert.False(host.Ui(() => host.Form.Visible));

        host.Ui(() => { host.Form.ShowFromTray(); return 0; });
        Assert.True(host.Ui(() => host.Form.Visible));
    }

    [Fact]
    public void A_persisted_dark_theme_is_loaded_next_time_and_applied_to_the_open_window()
    {
        TestEnv.Reset();
        using var host = new WindowHost();

        host.Ui(() => { ThemeManager.SetMode(ThemeMode.Dark, persist: true); return 0; });

        Assert.Equal(ThemePalette.Dark.Back, host.Ui(() => host.Form.BackColor));
        Assert.Equal(ThemeMode.Dark, ThemeSettingsStore.Load());

        // Without persist the open window still follows the change, and the file keeps Dark.
        host.Ui(() => { ThemeManager.SetMode(ThemeMode.Light, persist: false); return 0; });
        Assert.Equal(ThemePalette.Light.Back, host.Ui(() => host.Form.BackColor));
        Assert.Equal(ThemeMode.Dark, ThemeSettingsStore.Load());
    }

    [Fact]
    public void With_log_to_file_a_run_writes_its_lines_to_the_log()
    {
        TestEnv.Reset(new AutoBak2Settings { LogToFile = true });
        TestEnv.AddJob("logged");
        TestEnv.AddInstance("logged");
        using var host = new WindowHost();

        // Waiting on the returned task lets the log be read at once without polling.
        AutoBak2.Core.ScheduleDispatcher.Instance.TriggerNow("logged").Wait();

        string log = File.ReadAllText(Path.Combine(SettingsHandler.GetLogPath(), "AutoBak2.log"));
        Assert.Contains("logged\tBackup started", log);
        Assert.Contains("Backup finished: 2 transferred, 1 skipped.", log);
    }
}
