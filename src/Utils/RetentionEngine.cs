using AutoBak2.Models;

namespace AutoBak2.Utils
{
    /// <summary>
    /// Applies retention rules (by date, by count, or both union) to backup artifacts
    /// in the target directory. Deletes are per-item and run on the calling (worker) thread.
    /// A single item failure is reported as a warning but does not abort the rest.
    /// </summary>
    public static class RetentionEngine
    {
        /// <summary>
        /// Scan <paramref name="targetBasePath"/> (flat children: archives +
        /// versioned dirs) and delete any entry that falls outside the retention limits.
        /// </summary>
        public static void Apply(RetentionConfig retention, string targetBasePath,
                                 IProgress<JobProgressData>? progress)
        {
            // A missing target folder means there is nothing to prune.
            if (!Directory.Exists(targetBasePath)) return;

            var entries = GetBackupEntries(targetBasePath);
            if (entries.Count == 0) return;

            var toDelete = new List<string>();

            // --- Apply "by date" rule ---
            if (retention.UseByDate)
            {
                // Any unit other than Hours, Days or Months falls back to days.
                DateTime cutoff = retention.KeepLastUnit switch
                {
                    "Hours"  => DateTime.Now.AddHours(-retention.KeepLastValue),
                    "Days"   => DateTime.Now.AddDays(-retention.KeepLastValue),
                    "Months" => DateTime.Now.AddMonths(-retention.KeepLastValue),
                    _        => DateTime.Now.AddDays(-retention.KeepLastValue),
                };

                foreach (string entry in entries)
                {
                    // Both this time and the cutoff are local times, so the comparison stays
                    // consistent.
                    DateTime creationTime = Directory.Exists(entry)
                        ? Directory.GetCreationTime(entry)
                        : File.GetCreationTime(entry);

                    if (creationTime < cutoff)
                        toDelete.Add(entry);
                }
            }

            // --- Apply "by count" rule ---
            if (retention.UseByAmount)
            {
                // Sort by creation time descending — newest first
                var sorted = entries
                    .OrderByDescending(e =>
                    {
                        return Directory.Exists(e)
                            ? Directory.GetCreationTime(e)
                            : File.GetCreationTime(e);
                    })
                    .ToList();

                // Everything beyond the KeepLastVersions newest is a candidate
                for (int i = retention.KeepLastVersions; i < sorted.Count; i++)
                {
                    // The two rules combine as a union. An entry already marked by date is not
                    // added again, so each entry is deleted once. When KeepLastVersions is at
                    // least the entry count, nothing is added here.
                    if (!toDelete.Contains(sorted[i]))
                        toDelete.Add(sorted[i]);
                }
            }

            // --- Delete ---
            foreach (string target in toDelete)
            {
                string name = Path.GetFileName(target);

                // Report to UI that we are deleting
                if (progress != null)
                {
                    // Each deletion is reported as its own item, with the percentage held at 0 and
                    // IsComplete false.
                    progress.Report(new JobProgressData
                    {
                        CurrentFile = name,
                        RecentFiles = new List<string> { "Deleting: " + name },
                        ProgressPercentage = 0,
                        IsComplete = false,
                    });
                }

                try
                {
                    // Folders are checked first and deleted recursively with their contents. An
                    // entry that vanished after the scan matches neither branch and is skipped
                    // without a warning.
                    if (Directory.Exists(target))
                        Directory.Delete(target, true);
                    else if (File.Exists(target))
                        File.Delete(target);
                }
                catch (Exception ex)
                {
                    // Warn and continue — don't abort the job
                    MessageHandler.DisplayWarningBox("Retention Warning",
                        $"Could not delete '{name}': {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Returns the flat children of <paramref name="targetBasePath"/> that
        /// Retention considers "backup artifacts": actual archive files
        /// (.zip / .7z / .rar / .gz) and every subdirectory except the special
        /// <c>_latest</c> folder. This keeps Retention from trying to delete
        /// loose files.
        /// </summary>
        private static List<string> GetBackupEntries(string targetBasePath)
        {
            var entries = new List<string>();
            foreach (string dir in Directory.GetDirectories(targetBasePath))
            {
                // _latest is never deleted.
                if (string.Equals(Path.GetFileName(dir),
                        "_latest", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Every other subdirectory is a candidate, whatever it contains.
                entries.Add(dir);
            }
            foreach (string file in Directory.GetFiles(targetBasePath))
            {
                // The lowercase comparison makes ".ZIP" match. Only the last extension counts, so
                // "x.tar.gz" matches as ".gz".
                string ext = Path.GetExtension(file).ToLower();
                if (ext == ".zip" || ext == ".7z" || ext == ".rar" || ext == ".gz")
                    entries.Add(file);
            }
            return entries;
        }
    }
}
