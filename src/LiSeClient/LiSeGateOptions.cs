using System;
using AutoBak2.Updater;

namespace AutoBak2.LiSeClient;

/// <summary>
/// Where the licence server is and which app asks it. Unset app values fall back to defaults.
/// </summary>
public sealed class LiSeGateOptions
{
    private const string DefaultAppId = "AutoBak2";

    public Uri? BaseUri { get; set; }
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(15);
    public string? AppId { get; set; }
    public string? AppName { get; set; }
    public string? AppVersion { get; set; }

    public string EffectiveAppId => string.IsNullOrWhiteSpace(AppId) ? DefaultAppId : AppId!;
    public string EffectiveAppName => string.IsNullOrWhiteSpace(AppName) ? DefaultAppId : AppName!;
    public string EffectiveAppVersion => string.IsNullOrWhiteSpace(AppVersion)
        ? VersionUtil.StripBuildMeta(VersionUtil.GetInstalledVersion())
        : AppVersion!;
}
