/*
 * Holds application preferences; paths default to empty strings, notifications default to on and
 * other flags to off.
 */
namespace AutoBak2.Models
{
    public class AutoBak2Settings
    {
        public bool DarkMode { get; set; }
        public bool StartInTray { get; set; }
        public bool AutoRun { get; set; }
        public string DataPath { get; set; } = "";
        public bool ShowNotifications { get; set; } = true;
        public bool LogToFile { get; set; }
        public string LogPath { get; set; } = "";
    }
}
