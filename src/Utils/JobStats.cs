namespace AutoBak2.Utils
{
    /// <summary>
    /// Counters shared across the parallel copy workers of a single job run.
    /// Thread-safe via Interlocked for the numeric counters and a lock for
    /// the "first error wins" slot (we only need one representative
    /// error per run to keep the log readable).
    /// </summary>
    public sealed class JobStats
    {
        private int _transferred;
        private int _skipped;

        /// <summary>
        /// Reads are not locked, so a value read while workers are running can already be out of
        /// date.
        /// </summary>
        public int Transferred => _transferred;
        public int Skipped => _skipped;
        public bool HasError { get; private set; }
        public string FailedFile { get; private set; } = "";
        public string ErrorMessage { get; private set; } = "";

        private readonly object _errLock = new();

        public void IncTransferred() => Interlocked.Increment(ref _transferred);
        public void IncSkipped()     => Interlocked.Increment(ref _skipped);

        /// <summary>
        /// Record the first error we see; subsequent ones are dropped so the
        /// UI doesn't flap and the log doesn't fill with hundreds of lines
        /// when a whole source tree is inaccessible.
        /// </summary>
        public void RecordError(string file, string message)
        {
            // The lock makes check-and-set a single step, so two workers failing at once can't
            // both record.
            lock (_errLock)
            {
                // The first error wins. There is no reset, so later errors in the same run are
                // always dropped.
                if (HasError) return;
                HasError = true;
                FailedFile = file;
                ErrorMessage = message;
            }
        }
    }
}
