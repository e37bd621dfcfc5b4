namespace AutoBak2.Models
{
    /// <summary>
    /// What a backup copies and where to. Stored by name under data\jobs, like instances.
    /// </summary>
    public class JobConfig
    {
        public string Name { get; set; } = string.Empty;
        public string SourcePath { get; set; } = string.Empty;
        public string TargetPath { get; set; } = string.Empty;
        /// <summary>
        /// Each run writes one .zip archive instead of a version folder.
        /// </summary>
        public bool UseZip { get; set; }
        /// <summary>
        /// Bytes per second for all copy workers together; 0 means no limit.
        /// </summary>
        public long BandwidthLimit { get; set; }
    }
}
