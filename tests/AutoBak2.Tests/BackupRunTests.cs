/*
 * xUnit tests that run backups end to end, through ScheduleDispatcher's loop or TriggerNow and
 * through JobExecutor directly, then inspect the target folders and the stored instance results.
 * xUnit builds a new instance for every test, so TestEnv.Reset runs before each one.
 * TestEnv.Versions lists files as well as folders under a job's target, as the zip and retention
 * counts show. Tests of the schedule loop start it without awaiting, poll with TestEnv.WaitUntil,
 * and then sleep so that any unwanted extra run has time to appear.
 */
using AutoBak2.Core;
using AutoBak2.Models;
using AutoBak2.Utils;
using System.Diagnostics;
using System.IO.Compression;
using Xunit;

namespace AutoBak2.Tests;

public class BackupRunTests
{
    public BackupRunTests() => TestEnv.Reset();

    private static InstanceConfig RunByHand(string name)
    {
        // Wait blocks until the triggered run has finished, so the reload afterwards reads the
        // recorded outcome.
        new ScheduleDispatcher().TriggerNow(name).Wait();
        return TestEnv.Load(name)!;
    }

    [Fact]
    public void Scheduled_run_writes_a_version_and_records_the_result()
    {
        var job = TestEnv.AddJob("nightly");
        // The instance starts with no LastRun, and the test waits for the loop to run it.
        TestEnv.AddInstance("nightly", new ScheduleConfig { IntervalEvery = 1, IntervalUnit = "Hours" }, active: true);

        _ = Task.Run(new ScheduleDispatcher().RunScheduleAsync);
        TestEnv.WaitUntil(() => TestEnv.Load("nightly")?.LastRun != null);

        Assert.True(TestEnv.Load("nightly")!.LastRunSuccess);
        string version = Assert.Single(TestEnv.Versions(job));
        // The job that TestEnv.AddJob creates holds a.txt and sub\b.txt, and the version must
        // reproduce both their contents and the subfolder.
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(version, "a.txt")));
        Assert.Equal("beta", File.ReadAllText(Path.Combine(version, "sub", "b.txt")));
        // The run's own lock file must be gone from the source afterwards.
        Assert.False(File.Exists(Path.Combine(job.SourcePath, LockGuard.LockFileName)));
    }

    [Fact]
    public void A_refresh_while_the_job_runs_keeps_the_run_result_so_the_job_is_not_due_again()
    {
        // A limit of 3 bytes per second keeps the run going long enough for the refresh to arrive
        // while it is still running.
        var job = TestEnv.AddJob("refreshed", limit: 3);
        TestEnv.AddInstance("refreshed", new ScheduleConfig { IntervalEvery = 1, IntervalUnit = "Hours" }, active: true);
        var dispatcher = new ScheduleDispatcher();
        _ = Task.Run(dispatcher.RunScheduleAsync);

        TestEnv.WaitUntil(() => dispatcher.IsInstanceRunning("refreshed"));
        dispatcher.RefreshInstance("refreshed");
        TestEnv.WaitUntil(() => TestEnv.Load("refreshed")?.LastRunSuccess == true);
        // Gives the loop time for another pass; a second version would mean the refresh lost the
        // run's result.
        Thread.Sleep(2500);

        Assert.Single(TestEnv.Versions(job));
    }

    [Fact]
    public void A_fresh_lock_blocks_the_run_and_a_stale_one_does_not()
    {
        var job = TestEnv.AddJob("locked");
        TestEnv.AddInstance("locked");
        string lockFile = Path.Combine(job.SourcePath, LockGuard.LockFileName);
        // A fresh lock from another run: the job must not run, and the instance must keep no
        // LastRun.
        File.WriteAllText(lockFile, "other run");

        var blocked = RunByHand("locked");
        Assert.False(blocked.LastRunSuccess);
        Assert.Null(blocked.LastRun);
        Assert.Empty(TestEnv.Versions(job));

        // Back-dated one hour past the stale limit, the same lock no longer blocks.
        File.SetLastWriteTimeUtc(lockFile, DateTime.UtcNow.AddHours(-LockGuard.StaleAfterHours - 1));
        Assert.True(RunByHand("locked").LastRunSuccess);
        string version = Assert.Single(TestEnv.Versions(job));
        // The lock sat in the source during the copy, but it is neither copied into the version
        // nor left behind.
        Assert.False(File.Exists(Path.Combine(version, LockGuard.LockFileName)));
        Assert.False(File.Exists(lockFile));
    }

    [Fact]
    public void A_missing_source_or_job_fails_the_run_and_keeps_the_last_run()
    {
        var lastRun = new DateTime(2026, 1, 2, 3, 4, 5);
        var job = TestEnv.AddJob("nosource");
        // Removing the source makes this run fail at the source check; the nojob instance has no
        // job file at all.
        Directory.Delete(job.SourcePath, true);
        TestEnv.AddInstance("nosource", lastRun: lastRun);
        TestEnv.AddInstance("nojob", lastRun: lastRun);

        foreach (var name in new[] { "nosource", "nojob" })
        {
            var result = RunByHand(name);
            Assert.False(result.LastRunSuccess);
            // A failed run keeps the earlier LastRun instead of stamping the new attempt.
            Assert.Equal(lastRun, result.LastRun);
        }
    }

    [Fact]
    public void A_zip_run_writes_one_archive_with_the_tree()
    {
        var job = TestEnv.AddJob("zipped", zip: true);
        TestEnv.AddInstance("zipped");

        Assert.True(RunByHand("zipped").LastRunSuccess);

        string archive = Assert.Single(TestEnv.Versions(job));
        Assert.EndsWith(".zip", archive);
        using var zip = ZipFile.OpenRead(archive);
        // Exactly the two tree entries, with '/' separators; the lock file is not in the archive.
        Assert.Equal(new[] { "a.txt", "sub/b.txt" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
    }

    /// <summary>
    /// Creates a folder directly under the target and back-dates its last write by age, so
    /// retention treats it as that old.
    /// </summary>
    private static string OldVersion(JobConfig job, string name, TimeSpan age)
    {
        string dir = Path.Combine(job.TargetPath, name);
        Directory.CreateDirectory(dir);
        // Under Mono the creation time follows an older last-write time.
        Directory.SetLastWriteTime(dir, DateTime.Now - age);
        return dir;
    }

    [Fact]
    public void Retention_after_a_run_keeps_the_newest_versions_and_leaves_latest_and_loose_files()
    {
        var job = TestEnv.AddJob("kept");
        TestEnv.Write("retention", "two", new RetentionConfig { Name = "two", UseByAmount = true, KeepLastVersions = 2 });
        TestEnv.AddInstance("kept", retention: "two");
        string oldest = OldVersion(job, "v1", TimeSpan.FromDays(3));
        string older = OldVersion(job, "v2", TimeSpan.FromDays(2));
        string newer = OldVersion(job, "v3", TimeSpan.FromDays(1));
        // _latest is the oldest folder here but must survive, so retention leaves it alone.
        string latest = OldVersion(job, "_latest", TimeSpan.FromDays(9));
        File.WriteAllText(Path.Combine(job.TargetPath, "notes.txt"), "keep me");

        Assert.True(RunByHand("kept").LastRunSuccess);

        Assert.False(Directory.Exists(oldest));
        Assert.False(Directory.Exists(older));
        Assert.True(Directory.Exists(newer));
        Assert.True(Directory.Exists(latest));
        Assert.True(File.Exists(Path.Combine(job.TargetPath, "notes.txt")));
        // Four entries remain: the new version, v3, _latest and notes.txt.
        Assert.Equal(4, TestEnv.Versions(job).Length);
    }

    [Fact]
    public void Retention_by_date_deletes_versions_older_than_its_limit()
    {
        var job = TestEnv.AddJob("dated");
        // Keeps 2 days: v1, three days old, goes, and v2, one day old, stays.
        TestEnv.Write("retention", "week", new RetentionConfig { Name = "week", UseByDate = true, KeepLastValue = 2, KeepLastUnit = "Days" });
        TestEnv.AddInstance("dated", retention: "week");
        string expired = OldVersion(job, "v1", TimeSpan.FromDays(3));
        string recent = OldVersion(job, "v2", TimeSpan.FromDays(1));

        Assert.True(RunByHand("dated").LastRunSuccess);

        Assert.False(Directory.Exists(expired));
        Assert.True(Directory.Exists(recent));
        // v2 plus the version this run wrote.
        Assert.Equal(2, TestEnv.Versions(job).Length);
    }

    [Fact]
    public void The_file_log_rotates_at_its_size_limit()
    {
        string path = Path.Combine(TestEnv.Root, "logs", "job.log");
        // A 100-byte limit lets a single 120-character line push the file over it.
        var sink = new FileLogSink(path, maxBytes: 100);

        sink.Write(LogLevel.Info, "job", new string('x', 120));
        sink.Write(LogLevel.Info, "job", "after the limit");

        // Exactly one archive: the over-limit content moved there, and job.log restarted holding
        // only the later line.
        string archived = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!, "job.log.*.old"));
        Assert.Contains(new string('x', 120), File.ReadAllText(archived));
        Assert.Contains("after the limit", File.ReadAllText(path));
        Assert.DoesNotContain("xxx", File.ReadAllText(path));
    }

    [Fact]
    public void A_bandwidth_limit_slows_the_copy_against_an_unlimited_run()
    {
        TimeSpan Copy(string name, long limit)
        {
            var job = TestEnv.AddJob(name, limit: limit);
            for (int i = 0; i < 3; i++)
                File.WriteAllBytes(Path.Combine(job.SourcePath, $"big{i}.bin"), new byte[100_000]);
            var clock = Stopwatch.StartNew();
            // Called directly with no retention and no message box; a failed copy would throw and
            // fail the test.
            JobExecutor.ExecuteJob(job, null, CancellationToken.None, null, false, JobSource.SingleExecution);
            return clock.Elapsed;
        }

        var unlimited = Copy("unlimited", 0);
        // The bucket starts with one second of bytes, so the other two 100 kB files wait.
        var limited = Copy("limited", 100_000);

        // Compares with an unlimited run of the same three files rather than a fixed time, so the
        // machine's speed cancels out.
        Assert.True(limited.Ticks > 5 * unlimited.Ticks, $"limited {limited}, unlimited {unlimited}");
    }

    [Fact]
    public void The_dispatcher_runs_only_the_instances_that_their_schedules_make_due()
    {
        var now = DateTime.Now;
        // Day names come from DayOfWeek.ToString, the form that WeekdayDays holds.
        string today = now.DayOfWeek.ToString(), tomorrow = now.AddDays(1).DayOfWeek.ToString();
        // With a one-hour interval, a run two hours ago is due and one ten minutes ago is not. A
        // weekday schedule at hour 0 is due after yesterday's run but not after one a second past
        // midnight today. A start tomorrow or an end a minute ago blocks the run, and a window
        // around now allows it.
        var cases = new (string Name, ScheduleConfig Schedule, DateTime? LastRun, bool Due)[]
        {
            ("interval-due", new ScheduleConfig { IntervalEvery = 1, IntervalUnit = "Hours" }, now.AddHours(-2), true),
            ("interval-waiting", new ScheduleConfig { IntervalEvery = 1, IntervalUnit = "Hours" }, now.AddMinutes(-10), false),
            ("weekday-today", new ScheduleConfig { ScheduleMode = "Weekday", WeekdayDays = [today], WeekdayAtHours = 0 }, now.AddDays(-1), true),
            ("weekday-done-today", new ScheduleConfig { ScheduleMode = "Weekday", WeekdayDays = [today], WeekdayAtHours = 0 }, now.Date.AddSeconds(1), false),
            ("weekday-tomorrow", new ScheduleConfig { ScheduleMode = "Weekday", WeekdayDays = [tomorrow], WeekdayAtHours = 0 }, null, false),
            ("not-started", new ScheduleConfig { StartTimeMode = "DateTime", StartDateTime = now.AddDays(1) }, null, false),
            ("ended", new ScheduleConfig { EndTimeMode = "DateTime", EndDateTime = now.AddMinutes(-1) }, null, false),
            ("in-window", new ScheduleConfig { StartTimeMode = "DateTime", StartDateTime = now.AddDays(-1),
                                               EndTimeMode = "DateTime", EndDateTime = now.AddDays(1) }, null, true),
        };
        foreach (var c in cases)
        {
            TestEnv.AddJob(c.Name);
            TestEnv.AddInstance(c.Name, c.Schedule, active: true, lastRun: c.LastRun);
        }

        _ = Task.Run(new ScheduleDispatcher().RunScheduleAsync);
        // Waits only for the due cases, then sleeps so that any wrongly due instance has time to
        // run as well.
        TestEnv.WaitUntil(() => cases.Where(c => c.Due).All(c => TestEnv.Load(c.Name)?.LastRunSuccess == true));
        Thread.Sleep(2500);

        foreach (var c in cases)
            Assert.True(c.Due == (TestEnv.Load(c.Name)!.LastRun != c.LastRun), c.Name);
    }
}
