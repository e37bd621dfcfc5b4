using System;
using System.Reflection;

namespace AutoBak2.Updater
{
    internal static class VersionUtil
    {
        /// <summary>
        /// Never returns null or empty; "0.0.0" when neither version attribute is set.
        /// </summary>
        public static string GetInstalledVersion()
        {
            var asm = Assembly.GetExecutingAssembly();

            // Prefer InformationalVersion (may include SemVer like 1.0.13, or 1.0.13+meta depending on build)
            var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(info))
                return info.Trim();

            // Fallback to FileVersion (sometimes more “numeric”)
            var fileVer = asm.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
            if (!string.IsNullOrWhiteSpace(fileVer))
                return fileVer.Trim();

            // Last resort
            return "0.0.0";
        }

        // Strip build metadata: 1.0.13+abcdef -> 1.0.13
        public static string StripBuildMeta(string v)
        {
            // Blank input maps to the same "0.0.0" default as GetInstalledVersion.
            if (string.IsNullOrWhiteSpace(v)) return "0.0.0";
            var s = v.Trim();
            var plus = s.IndexOf('+');
            // Only the first '+' counts; "+abc" yields an empty string.
            if (plus >= 0) return s[..plus];
            return s;
        }
    }
}
