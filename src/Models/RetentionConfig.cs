/*
 * Retention rule with separate flags for keeping by version count and by age; both counts default
 * to 7, and the age unit defaults to Days.
 */
namespace AutoBak2.Models
{
    public class RetentionConfig
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public int KeepLastVersions { get; set; } = 7;
        public bool UseByAmount { get; set; }
        public bool UseByDate { get; set; }
        public int KeepLastValue { get; set; } = 7;
        public string KeepLastUnit { get; set; } = "Days"; 
    }
}
