/*
 * Describes one configured instance that names its job, schedule and retention by string, with
 * run-summary fields; IsRunning is excluded from System.Text.Json serialization.
 */
using System;
namespace AutoBak2.Models
{
    public class InstanceConfig
    {

        public bool UseRetention { get; set; }

        // Name
        public string Name { get; set; } = string.Empty;

        // Job
        public string AssignedJob { get; set; } = string.Empty;

        // Schedule
        public string AssignedSchedule { get; set; } = string.Empty;

        // Retention
        public string AssignedRetention { get; set; } = string.Empty;

        // StartUp
        public bool RunOnStartup { get; set; }

        // Instance State
        public bool IsActive { get; set; }

        // SummarY
        public DateTime? LastRun { get; set; }
        /// <summary>
        /// Defaults to false even before any run, so check LastRun for null to tell "never ran"
        /// from "failed".
        /// </summary>
        public bool LastRunSuccess { get; set; }
        public DateTime? NextScheduledRun { get; set; }

        // Descriptions
        public string Notes { get; set; } = string.Empty;

        // Backend Only - Not Serialized
        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsRunning { get; set; }
    }
}
