namespace AutoBak2.Utils
{
    /// <summary>
    /// Lockfile-based mutual exclusion for a source directory. A single
    /// <c>.rhglock</c> file in the root of the folder being backed up marks
    /// it as in use by a job. A lockfile that was orphaned by a crash doesn't
    /// wedge the job forever: anything older than StaleAfterHours is
    /// considered abandoned.
    /// </summary>
    public static class LockGuard
    {
        public const string LockFileName = ".rhglock";

        /// <summary>
        /// How long (in hours) a lock can sit around before we consider it stale
        /// and let a new job take it over. Don't set this too low - long file
        /// copies over slow disks/networks can take many minutes and we don't
        /// want to steal a live lock from a running job.
        /// </summary>
        public const int StaleAfterHours = 2;

        public sealed class LockState
        {
            public bool Exists { get; init; }
            public bool IsStale { get; init; }
            public TimeSpan Age { get; init; }
            public string Path { get; init; } = "";

            /// <summary>Whether a job launched now should refuse to start because of this lock.</summary>
            public bool ShouldBlock => Exists && !IsStale;
        }

        public static LockState Inspect(string directory)
        {
            // A blank or missing directory gives a default state: Exists is false, Path is empty
            // and ShouldBlock is false.
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                return new LockState();

            string path = Path.Combine(directory, LockFileName);
            if (!File.Exists(path))
                return new LockState { Path = path };

            TimeSpan age;
            // Age is measured from the last write, not from creation. If the file can't be read,
            // the age is zero, so the lock counts as fresh and blocks.
            try { age = DateTime.UtcNow - new FileInfo(path).LastWriteTimeUtc; }
            catch { age = TimeSpan.Zero; }

            return new LockState
            {
                Exists = true,
                IsStale = age > TimeSpan.FromHours(StaleAfterHours),
                Path = path,
                Age = age,
            };
        }

        public static string Describe(LockState state)
        {
            // Minutes are truncated. For example, 30 s gives "less than a minute", 59.9 min gives
            // "59 min" and 90 min gives "1.5 h".
            string held =
                state.Age.TotalMinutes < 1 ? "less than a minute"
                : state.Age.TotalHours < 1 ? $"{(int)state.Age.TotalMinutes} min"
                :                            $"{state.Age.TotalHours:0.#} h";
            return LockFileName + " present, held for " + held;
        }
    }
}
