/*
 * Reports job progress: a percentage, the current file (null until set), a list of recent files
 * and a completion flag.
 */
using System.Collections.Generic;

namespace AutoBak2.Models
{
    public class JobProgressData
    {
        public int ProgressPercentage { get; set; }
        public string CurrentFile { get; set; }
        public List<string> RecentFiles { get; set; } = new List<string>();
        public bool IsComplete { get; set; }
    }
}
