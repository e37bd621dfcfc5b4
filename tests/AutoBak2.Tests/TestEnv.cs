using AutoBak2.FrontendEditors;
using AutoBak2.Internals;
using AutoBak2.Models;
using AutoBak2.Theme;
using System.Diagnostics;
using System.Text.Json;
using System.Windows.Forms;
using Xunit;

// The program keeps its state in statics (settings, theme, dispatcher, main window).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoBak2.Tests;

/// <summary>
/// Keeps the program's AppData folder in a temporary one (Mono follows XDG_CONFIG_HOME) and
/// writes the files that the program reads.
/// </summary>
internal static class TestEnv
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "autobak2-tests-" + Guid.NewGuid().ToString("N"));

    static TestEnv()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
    }

    /// <summary>Starts a test with no data, the given settings and the light theme.</summary>
    public static void Reset(AutoBak2Settings? settings = null)
    {
        foreach (var dir in Directory.GetDirectories(Root))
            Directory.Delete(dir, true);
        ThemeManager.SetMode(ThemeMode.Light, persist: false);
        if (settings != null)
        {
            Directory.CreateDirectory(SettingsHandler.GetConfigPath());
            File.WriteAllText(Path.Combine(SettingsHandler.GetConfigPath(), "settings.json"), JsonSerializer.Serialize(settings));
        }
        SettingsHandler.Load();
    }

    public static void Write(string kind, string name, object config) =>
        File.WriteAllText(Path.Combine(SettingsHandler.GetDataPath(), kind, name + ".json"), JsonSerializer.Serialize(config));

    /// <summary>A job over a small source tree (a.txt, sub/b.txt), stored under data\jobs.</summary>
    public static JobConfig AddJob(string name, bool zip = false, long limit = 0)
    {
        string dir = Path.Combine(Root, "files", name);
        var job = new JobConfig
        {
            Name = name, SourcePath = Path.Combine(dir, "source"), TargetPath = Path.Combine(dir, "target"),
            UseZip = zip, BandwidthLimit = limit,
        };
        Directory.CreateDirectory(Path.Combine(job.SourcePath, "sub"));
        File.WriteAllText(Path.Combine(job.SourcePath, "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(job.SourcePath, "sub", "b.txt"), "beta");
        Write("jobs", name, job);
        return job;
    }

    /// <summary>An instance whose job and schedule share its name.</summary>
    public static void AddInstance(string name, ScheduleConfig? schedule = null, bool active = false,
                                   DateTime? lastRun = null, string? retention = null)
    {
        schedule ??= new ScheduleConfig();
        schedule.Name = name;
        Write("schedules", name, schedule);
        InstanceConfigurationManager.SaveInstance(new InstanceConfig
        {
            Name = name, AssignedJob = name, AssignedSchedule = name, IsActive = active, LastRun = lastRun,
            UseRetention = retention != null, AssignedRetention = retention ?? "",
        }, "test");
    }

    /// <summary>The instance file as the dispatcher left it; null while it is being written.</summary>
    public static InstanceConfig? Load(string name)
    {
        try { return InstanceConfigurationManager.LoadInstance(name); }
        catch (Exception) { return null; }
    }

    public static string[] Versions(JobConfig job) =>
        Directory.Exists(job.TargetPath) ? Directory.GetFileSystemEntries(job.TargetPath) : [];

    public static void WaitUntil(Func<bool> condition, int seconds = 30)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("Condition not met in time.");
            Thread.Sleep(50);
        }
    }
}

/// <summary>
/// Runs the main window as the program does, on a UI thread of its own with a message loop.
/// </summary>
internal sealed class WindowHost : IDisposable
{
    private readonly Thread _thread;
    public MainForm Form { get; private set; } = null!;

    public WindowHost()
    {
        // Makes a control call from another thread that is not marshalled fail, as on Windows.
        Control.CheckForIllegalCrossThreadCalls = true;
        using var created = new ManualResetEventSlim();
        _thread = new Thread(() =>
        {
            Form = new MainForm();
            created.Set();
            Application.Run(Form);
        });
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        created.Wait();
    }

    public T Ui<T>(Func<T> action) => (T)Form.Invoke(action);

    public void Dispose()
    {
        Form.Invoke(new Action(() => { Form.Close(); Application.ExitThread(); }));
        _thread.Join(10000);
    }
}
