using System.IO;
using AutoBak2.Internals;

namespace AutoBak2.LiSeClient;

/// <summary>
/// Keeps the accepted licence key in one file per app id under the config folder.
/// </summary>
public static class LicenseStore
{
    private static string GetFilePath(string appId) =>
        Path.Combine(SettingsHandler.GetConfigPath(), $"license_{appId}.key");

    public static string? TryLoad(string appId)
    {
        string path = GetFilePath(appId);
        return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
    }

    public static void Save(string appId, string key)
    {
        Directory.CreateDirectory(SettingsHandler.GetConfigPath());
        File.WriteAllText(GetFilePath(appId), key);
    }
}
