/*
 * Persists the theme mode as JSON in theme.json, inside a folder under the user's roaming
 * application data. Load never throws: a missing file, unreadable content or a null result all
 * give Light. Save creates the folder if needed, overwrites the file and lets I/O errors reach the
 * caller.
 */
using System;
using System.IO;
using System.Text.Json;

namespace AutoBak2.Theme
{
    public static class ThemeSettingsStore
    {
        private static string BaseDir =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "NameofProject"
            );

        private static string FilePath => Path.Combine(BaseDir, "theme.json");

        public static ThemeMode Load()
        {
            try
            {
                if (!File.Exists(FilePath))
                    return ThemeMode.Light;

                var json = File.ReadAllText(FilePath);
                var dto = JsonSerializer.Deserialize<Dto>(json);
                return dto?.Mode ?? ThemeMode.Light;
            }
            catch
            {
                return ThemeMode.Light;
            }
        }

        public static void Save(ThemeMode mode)
        {
            Directory.CreateDirectory(BaseDir);

            var dto = new Dto { Mode = mode };
            var json = JsonSerializer.Serialize(dto, new JsonSerializerOptions { WriteIndented = true });

            File.WriteAllText(FilePath, json);
        }

        private sealed class Dto
        {
            /// <summary>
            /// A JSON object without Mode keeps this Light default.
            /// </summary>
            public ThemeMode Mode { get; set; } = ThemeMode.Light;
        }
    }
}
