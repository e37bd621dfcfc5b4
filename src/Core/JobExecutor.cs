/*
 * Runs a backup in two stages: ExecuteJob calls CopyVersion, and only when that returns without
 * throwing does it apply the retention rule and show the success box. CopyVersion stops on a
 * missing source or on a lock that LockGuard says should block. Otherwise it writes its own lock
 * file into the source root and removes it in a finally block however the copy ends. Files go
 * either one by one into a single zip archive or in parallel into a version folder, and both paths
 * share one local function that throttles, counts and reports progress. File failures are
 * collected and become one exception once the whole tree has been processed.
 */
using AutoBak2.Models;
using AutoBak2.Utils;
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;

namespace AutoBak2.Core
{
    /// <summary>
    /// Runs one backup: copies the job's source into a new version under its target, named by the
    /// run's time, then applies the retention rule. Throws when the run fails.
    /// </summary>
    public static class JobExecutor
    {
        public static void ExecuteJob(JobConfig job, IProgress<JobProgressData>? progress, CancellationToken ct,
                                      RetentionConfig? retention, bool showResultMessage, JobSource source)
        {
            try
            {
                CopyVersion(job, progress, ct, source);

                // Reached only after a successful copy, so a failed run never prunes older
                // versions.
                if (retention != null)
                    RetentionEngine.Apply(retention, job.TargetPath, progress);

                if (showResultMessage)
                    MessageHandler.DisplayInfoBox("Backup", $"Job '{job.Name}' finished successfully.");
            }
            catch (Exception ex)
            {
                if (showResultMessage)
                    MessageHandler.DisplayErrorBox("Backup", $"Job '{job.Name}' failed: {ex.Message}");
                // Rethrown with its original stack, so the caller still sees the failure even
                // after a box was shown.
                throw;
            }
        }

        private static void CopyVersion(JobConfig job, IProgress<JobProgressData>? progress, CancellationToken ct,
                                        JobSource source)
        {
            if (!Directory.Exists(job.SourcePath))
            {
                Logger.Error(job.Name, $"Source folder not found: {job.SourcePath}");
                throw new DirectoryNotFoundException($"Source folder not found: {job.SourcePath}");
            }

            // Nothing is written before this check; the tests show that a lock older than
            // LockGuard.StaleAfterHours does not block.
            var lockState = LockGuard.Inspect(job.SourcePath);
            if (lockState.ShouldBlock)
            {
                string held = LockGuard.Describe(lockState);
                Logger.Warn(job.Name, held);
                throw new IOException(held);
            }

            // Trimming a trailing separator keeps the root length exact for the Substring in
            // CopyOne: with root C:\src, the file C:\src\sub\b.txt becomes sub\b.txt.
            string sourceRoot = Path.GetFullPath(job.SourcePath).TrimEnd(Path.DirectorySeparatorChar);
            string lockPath = Path.Combine(sourceRoot, LockGuard.LockFileName);
            // Written before the listing below, so the lock itself shows up among the files and
            // CopyOne has to skip it.
            File.WriteAllText(lockPath, DateTime.Now.ToString("o"));
            try
            {
                Logger.Info(job.Name, $"Backup started ({source}): {sourceRoot} -> {job.TargetPath}");

                string[] files = Directory.GetFiles(sourceRoot, "*", SearchOption.AllDirectories);
                var stats = new JobStats();
                var limiter = new RateLimiter(job.BandwidthLimit);
                // Named to the second from the local clock; in zip mode the archive is this name
                // plus .zip.
                string version = Path.Combine(job.TargetPath, DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));
                int done = 0;

                // Copies one file through the shared throttle and counters; a failure is recorded
                // and the run goes on.
                void CopyOne(string file, Action<string, string> write)
                {
                    string relative = file.Substring(sourceRoot.Length + 1);
                    // GetFiles builds its paths from sourceRoot, so the lock file matches lockPath
                    // exactly and is counted as skipped rather than copied.
                    if (file == lockPath)
                        stats.IncSkipped();
                    else
                    {
                        try
                        {
                            // One limiter is shared by all workers, so the job's byte rate covers
                            // the whole run; each file's size is charged before it is written.
                            limiter.Throttle(new FileInfo(file).Length, ct);
                            write(file, relative);
                            stats.IncTransferred();
                        }
                        catch (Exception ex)
                        {
                            // Only recorded here; the run goes on, and the error is raised after
                            // all files are done.
                            stats.RecordError(relative, ex.Message);
                        }
                    }
                    // Interlocked because parallel workers report at the same time. With 8 files,
                    // the third to finish reports 3*100/8 = 37. An empty source never calls
                    // CopyOne, so this never divides by zero.
                    progress?.Report(new JobProgressData
                    {
                        ProgressPercentage = Interlocked.Increment(ref done) * 100 / files.Length,
                        CurrentFile = relative,
                    });
                }

                // Creates the target root so that both the archive file and the version folder
                // have a parent.
                Directory.CreateDirectory(job.TargetPath);
                if (job.UseZip)
                {
                    // ZipArchive isn't thread-safe, so an archive has a single writer.
                    using var zip = ZipFile.Open(version + ".zip", ZipArchiveMode.Create);
                    foreach (string file in files)
                        CopyOne(file, (from, name) => zip.CreateEntryFromFile(from, name.Replace('\\', '/')));
                }
                else
                {
                    Directory.CreateDirectory(version);
                    // Plain folders allow parallel copies, and each worker creates the subfolders
                    // its own file needs.
                    Parallel.ForEach(files, file => CopyOne(file, (from, name) =>
                    {
                        string to = Path.Combine(version, name);
                        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                        File.Copy(from, to);
                    }));
                }

                // Completion is reported even when a file failed; the failure comes out as the
                // exception below.
                progress?.Report(new JobProgressData { ProgressPercentage = 100, IsComplete = true });
                Logger.Info(job.Name, $"Backup finished: {stats.Transferred} transferred, {stats.Skipped} skipped.");

                if (stats.HasError)
                {
                    Logger.Error(job.Name, $"Failed file: {stats.FailedFile}: {stats.ErrorMessage}");
                    throw new IOException($"'{stats.FailedFile}' could not be copied: {stats.ErrorMessage}");
                }
            }
            finally
            {
                // Runs however the try block ends, so this run's lock never outlives it.
                File.Delete(lockPath);
            }
        }
    }
}
