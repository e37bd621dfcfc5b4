/*
 * Maps a job name to a JSON file in the jobs folder under the data path and deserialises that file
 * into a JobConfig.
 */
using AutoBak2.Internals;
using AutoBak2.Models;
using System.IO;
using System.Text.Json;

namespace AutoBak2.FrontendEditors;

/// <summary>
/// Same file-per-name storage as instances, under data\jobs.
/// </summary>
public static class JobConfigurationManager
{
    private const string JobsDirectoryName = "jobs";
    private const string FileExtension = ".json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private static string GetFilePath(string name)
    {
        return Path.Combine(SettingsHandler.GetDataPath(), JobsDirectoryName, SanitizeFileName(name) + FileExtension);
    }

    // Same replacement as the instance manager, so the managers sanitise names identically.
    private static string SanitizeFileName(string input)
    {
        // Each character that is invalid in a file name or path becomes '_', so a/b:c maps to
        // a_b_c, and different names can end up sharing one file.
        string invalidChars = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
        foreach (char c in invalidChars)
        {
            input = input.Replace(c, '_');
        }
        return input;
    }

    public static JobConfig LoadJob(string name)
    {
        string path = GetFilePath(name);
        // A missing job throws rather than returning null; the tests expect a run for an instance
        // without a job file to fail.
        if (!File.Exists(path))
            throw new FileNotFoundException($"File not found: {path}");

        string json = File.ReadAllText(path);
        return JsonSerializer.Deserialize<JobConfig>(json, JsonOptions);
    }
}
