/*
 * Stores each schedule configuration as an indented JSON file, one per schedule, in a schedules
 * folder under the data path from SettingsHandler. Each public method turns a schedule name into
 * its file path through the same sanitizing step, so save, load and delete all reach the same file
 * for a given name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using AutoBak2.Internals;
using AutoBak2.Models;
using AutoBak2.Utils;

public static class ScheduleConfigurationManager
{
    private const string DataDirectoryName = "data";
    private const string SchedulesDirectoryName = "schedules";
    private const string FileExtension = ".json";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private static string GetSchedulesDirectoryPath()
    {
        return Path.Combine(SettingsHandler.GetDataPath(), SchedulesDirectoryName);
    }

    private static string GetScheduleFilePath(string scheduleName)
    {
        string sanitizedName = SanitizeFileName(scheduleName);
        return Path.Combine(GetSchedulesDirectoryPath(), $"{sanitizedName}{FileExtension}");
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name or path with an underscore, so
    /// "daily/home" becomes "daily_home". Underscores are valid, so sanitizing a name twice gives
    /// the same result, and names returned by ListAvailableSchedules load correctly.
    /// </summary>
    private static string SanitizeFileName(string input)
    {
        string invalidChars = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());

        foreach (char c in invalidChars)
        {
            input = input.Replace(c, '_');
        }

        return input;
    }

    public static void SaveSchedule(ScheduleConfig config)
    {
        if (String.IsNullOrWhiteSpace(config.Name))
        {
            throw new ArgumentException("Name can't be empty");
        }
        // WriteAllText fails if the folder is missing, so the folder is created first; an existing
        // folder is left as it is.
        Directory.CreateDirectory(GetSchedulesDirectoryPath());

        string filePath = GetScheduleFilePath(config.Name);

        // Serialize and write the file
        string json = JsonSerializer.Serialize(config, JsonOptions);
        // Overwrites any existing file, so two names that sanitize to the same text share one
        // file.
        File.WriteAllText(filePath, json);
        MessageHandler.DisplayInfoBox("Success", $"Schedule '{config.Name}' saved successfully to {filePath}", null);
    }

    public static void DeleteSchedule(string scheduleName)
    {
        if (string.IsNullOrWhiteSpace(scheduleName))
            throw new ArgumentException("Schedule name cannot be null or empty.");

        string filePath = GetScheduleFilePath(scheduleName);

        // A missing file is not an error; the delete does nothing.
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
        }
    }

    public static ScheduleConfig LoadSchedule(string scheduleName)
    {
        string filePath = GetScheduleFilePath(scheduleName);

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException($"File not found: {filePath}");
        }

        // Read the file and deserialize into memory
        string json = File.ReadAllText(filePath);
        ScheduleConfig config = JsonSerializer.Deserialize<ScheduleConfig>(json, JsonOptions);

        return config;
    }

    public static List<string> ListAvailableSchedules()
    {
        string directory = GetSchedulesDirectoryPath();
        if (!Directory.Exists(directory)) return []; //Schedule folder doesn't exist, no schedule saved

        var files = Directory.GetFiles(directory, "*.json");
        List<String> schedules = new();

        foreach (var file in files)
        {
            // These are the sanitized file names, which may differ from the Name stored inside
            // each file.
            string name = Path.GetFileNameWithoutExtension(file);
            schedules.Add(name);
        }
        return schedules;
    }
}
