/*
 * Keeps application settings in memory and in settings.json under the user's roaming AppData
 * folder. It also creates the folder tree that the configuration stores use. Load reads the
 * settings file, or creates it if absent. It then makes sure the data directory and its instances,
 * jobs, retention and schedules subfolders exist.
 */
using AutoBak2.Models;
using System;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;

namespace AutoBak2.Internals;

public static class SettingsHandler
{
    private static readonly string AppDataRoot =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AutoBak2");

    private static readonly string ConfigDir =
        Path.Combine(AppDataRoot, "config");

    private static readonly string DefaultDataDir =
        Path.Combine(AppDataRoot, "data");

    private static readonly string LogsDir =
        Path.Combine(AppDataRoot, "logs");

    private static readonly string SettingsFile =
        Path.Combine(ConfigDir, "settings.json");

    public static AutoBak2Settings Current { get; private set; } = new();

    public static void Load()
    {
        Directory.CreateDirectory(ConfigDir);
        Directory.CreateDirectory(LogsDir);

        if (File.Exists(SettingsFile))
        {
            try
            {
                // An unreadable or invalid file falls back to defaults in memory only. The bad
                // file stays on disk, because Save is called only when no file exists.
                Current = JsonSerializer.Deserialize<AutoBak2Settings>(
                              File.ReadAllText(SettingsFile)) ?? new AutoBak2Settings();
            }
            catch
            {
                Current = new AutoBak2Settings();
            }
        }
        else
        {
            Current = new AutoBak2Settings();
            // Writes the defaults so that the file exists on the next start.
            Save();
        }

        var dataDir = GetDataPath();
        Directory.CreateDirectory(dataDir);

        foreach (var sub in new[] { "instances", "jobs", "retention", "schedules" })
            Directory.CreateDirectory(Path.Combine(dataDir, sub));
    }

    public static void Save()
    {
        try
        {
            Directory.CreateDirectory(ConfigDir);
            var json = JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SettingsFile, json);
        }
        catch (Exception ex)
        {
            // Failures are shown to the user and swallowed, so callers never get an exception from
            // Save.
            MessageBox.Show($"Settings could not be saved: {ex.Message}");
        }
    }

    public static string GetConfigPath() => ConfigDir;

    /// <summary>
    /// This is always the fixed data folder under AppData; nothing in Current changes it.
    /// </summary>
    public static string GetDataPath() => DefaultDataDir;

    public static string GetLogPath() => LogsDir;

    public static string GetRootPath() => AppDataRoot;
}
