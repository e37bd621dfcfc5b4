/*
 * Stores each instance configuration as an indented JSON file in the instances folder under the
 * data path, with one file per instance name. Save, load and delete all turn a name into a path
 * through GetFilePath, which sanitizes the name, so the three agree on the same file for a given
 * name. Saving creates the folder if it is missing. Listing returns file names without their
 * extension, not the names stored inside the JSON.
 */
using AutoBak2.Internals;
using AutoBak2.Models;
using AutoBak2.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Linq; // For ToList()

namespace AutoBak2.FrontendEditors;

public static class InstanceConfigurationManager
{
    private const string InstancesDirectoryName = "instances";
    private const string FileExtension = ".json";

    // Define JsonSerializerOptions once for reuse
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    // Helper to get the base instance directory path
    private static string GetDirectoryPath()
    {
        return Path.Combine(SettingsHandler.GetDataPath(), InstancesDirectoryName);
    }

    // Helper to get the full file path for an instance name
    private static string GetFilePath(string name)
    {
        // Names that differ only in invalid characters map to one file. On Windows, "a/b" and
        // "a:b" both become "a_b.json", so saving one overwrites the other.
        return Path.Combine(GetDirectoryPath(), SanitizeFileName(name) + FileExtension);
    }

    // Simple sanitization to replace invalid path characters
    private static string SanitizeFileName(string input)
    {
        // Both character sets are joined and each character is replaced with '_'. A character
        // found in both sets finds nothing left to replace on its second pass.
        string invalidChars = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
        foreach (char c in invalidChars)
        {
            input = input.Replace(c, '_');
        }
        return input;
    }

    public static void SaveInstance(InstanceConfig instance, string silent)
    {
        if (string.IsNullOrWhiteSpace(instance.Name))
        {
            throw new ArgumentException("Name can't be empty.");
        }

        // CreateDirectory does nothing if the folder exists, so a save works whether or not the
        // folder is already there.
        Directory.CreateDirectory(GetDirectoryPath());

        string json = JsonSerializer.Serialize(instance, JsonOptions);

        File.WriteAllText(GetFilePath(instance.Name), json);

        // A non-null silent value suppresses the success box, e.g. for saves without user interaction.
        if (silent == null)
        {
            MessageHandler.DisplayInfoBox("Success", $"Instance '{instance.Name}' saved successfully.");
        }
    }

    public static void DeleteInstance(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Name cannot be null or empty.");
        }

        string path = GetFilePath(name);
        // Deleting a name that has no file does nothing and does not throw.
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    public static InstanceConfig LoadInstance(string name)
    {
        string path = GetFilePath(name);

        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"File not found: {path}");
        }

        string json = File.ReadAllText(path);
        // Malformed JSON raises JsonException to the caller. A file holding only the JSON literal
        // null yields a null result.
        var instance = JsonSerializer.Deserialize<InstanceConfig>(json, JsonOptions);
        return instance;
    }

    public static List<string> ListAvailableInstances()
    {
        string dir = GetDirectoryPath();
        if (!Directory.Exists(dir))
            return new List<string>();

        // Results are sanitized file names. An instance saved as "a/b" is listed as "a_b", and
        // loading "a_b" reads that same file.
        return Directory.GetFiles(dir, "*.json")
                        .Select(f => Path.GetFileNameWithoutExtension(f))
                        .ToList();
    }
}
