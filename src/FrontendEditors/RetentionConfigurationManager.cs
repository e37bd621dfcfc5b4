/*
 * Persists retention configurations as indented JSON files in the retention folder under the data
 * path, with each file named by the sanitized retention name. Save, load and delete all resolve
 * the file through GetFilePath, so a given name maps to the same file in each of them. Listing
 * returns those file names without their extension. Unlike the instance store, every successful
 * save shows a confirmation box.
 */
using AutoBak2.Internals;
using AutoBak2.Models;
using AutoBak2.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace AutoBak2.FrontendEditors;

public static class RetentionConfigurationManager
{
    private const string DataDirectoryName = "data";
    private const string RetentionDirectoryName = "retention";
    private const string FileExtension = ".json";

    // JsonSerializerOptions to reuse
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    // Returns the directory path for retention config files
    private static string GetDirectoryPath()
    {
        return Path.Combine(SettingsHandler.GetDataPath(), RetentionDirectoryName);
    }

    // Returns full file path for a retention config by name
    private static string GetFilePath(string name)
    {
        return Path.Combine(GetDirectoryPath(), SanitizeFileName(name) + FileExtension);
    }

    // Replace invalid filename chars (basic version)
    private static string SanitizeFileName(string input)
    {
        // Invalid file-name characters and invalid path characters are replaced in two passes. On
        // Windows, "daily:7" becomes "daily_7".
        foreach (var c in Path.GetInvalidFileNameChars())
            input = input.Replace(c, '_');
        foreach (var c in Path.GetInvalidPathChars())
            input = input.Replace(c, '_');
        return input;
    }

    public static void SaveRetention(RetentionConfig retention)
    {
        if (string.IsNullOrWhiteSpace(retention.Name))
            throw new ArgumentException("Name can't be empty.");

        // The folder is created on demand, so a save works even if it does not exist yet.
        Directory.CreateDirectory(GetDirectoryPath());

        string json = JsonSerializer.Serialize(retention, JsonOptions);
        File.WriteAllText(GetFilePath(retention.Name), json);
        MessageHandler.DisplayInfoBox("Success", $"Retention '{retention.Name}' saved successfully.");
    }

    public static void DeleteRetention(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Name cannot be null or empty.");

        string path = GetFilePath(name);
        // A missing file is ignored, so deleting the same name twice does not throw.
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    public static RetentionConfig LoadRetention(string name)
    {
        string path = GetFilePath(name);
        if (!File.Exists(path))
            throw new FileNotFoundException($"File not found: {path}");

        string json = File.ReadAllText(path);
        // Only a missing file is turned into FileNotFoundException up front. Read errors and JSON
        // errors propagate to the caller unchanged.
        var retention = JsonSerializer.Deserialize<RetentionConfig>(json, JsonOptions);
        return retention;
    }

    public static List<string> ListAvailableRetentions()
    {
        string dir = GetDirectoryPath();
        // A missing folder yields an empty list rather than an exception.
        return !Directory.Exists(dir)
            ? new List<string>()
            : Directory.GetFiles(dir, "*.json").Select(Path.GetFileNameWithoutExtension).ToList();
    }
}
