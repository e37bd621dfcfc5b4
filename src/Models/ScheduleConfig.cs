/*
 * Describes a schedule using string-valued modes: a start mode and an end mode, each with an
 * optional date-time. It also holds interval fields, defaulting to every 1 Hours, and weekday
 * fields: an initially empty day list and a time of 12:00.
 */
using System;
using System.Collections.Generic;

namespace AutoBak2.Models
{
    public class ScheduleConfig
    {
        public string Name { get; set; } = string.Empty;
        public string StartTimeMode { get; set; } = "Immediate";
        public DateTime? StartDateTime { get; set; }
        public string EndTimeMode { get; set; } = "Never";
        public DateTime? EndDateTime { get; set; }
        public string ScheduleMode { get; set; } = "Interval";
        public int IntervalEvery { get; set; } = 1;
        public string IntervalUnit { get; set; } = "Hours";
        public List<string> WeekdayDays { get; set; } = new();
        public int WeekdayAtHours { get; set; } = 12;
        public int WeekdayAtMinutes { get; set; } = 0;
    }
}
