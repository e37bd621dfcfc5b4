/*
 * Throttle blocks the calling thread until byteCount bytes have been drawn from the shared bucket,
 * taking whatever is available on each pass and sleeping 20 ms between passes. Refill tops the
 * bucket up from elapsed UTC time, under the same lock.
 */
namespace AutoBak2.Utils
{
    /// <summary>
    /// Token-bucket rate limiter with 1-second burst capacity.
    /// Thread-safe: lock protects mutation; callers sleep outside the lock.
    /// byteCount=0 / bytesPerSecond=0 → no throttling.
    /// </summary>
    public sealed class RateLimiter
    {
        private readonly long _bytesPerSecond;
        private long _availableTokens;
        private long _lastRefillTicks;
        private readonly object _lock = new object();

        public RateLimiter(long bytesPerSecond)
        {
            _bytesPerSecond  = bytesPerSecond;
            // The bucket starts full, so the first second's worth of bytes passes without waiting.
            _availableTokens = bytesPerSecond;
            _lastRefillTicks = DateTime.UtcNow.Ticks;
        }

        public bool IsUnlimited => _bytesPerSecond <= 0;

        public void Throttle(long byteCount, CancellationToken ct)
        {
            if (IsUnlimited) return;
            while (byteCount > 0)
            {
                ct.ThrowIfCancellationRequested();
                lock (_lock)
                {
                    Refill();
                    // Large requests are paid in pieces: with 3000 bytes requested and 1000 tokens
                    // available, 1000 are taken and the remaining 2000 wait for refills.
                    long take = Math.Min(byteCount, _availableTokens);
                    _availableTokens -= take;
                    byteCount -= take;
                }
                if (byteCount > 0)
                    Thread.Sleep(20);
            }
        }

        private void Refill()
        {
            long now     = DateTime.UtcNow.Ticks;
            double elapsed = (now - _lastRefillTicks) / (double)TimeSpan.TicksPerSecond;
            // Skips the refill if the clock has not advanced or has gone backwards.
            if (elapsed <= 0) return;
            long newTokens = (long)(elapsed * _bytesPerSecond);
            // The timestamp advances only when at least one whole token is earned, so short gaps
            // still count. At 100 B/s, a 5 ms gap yields 0 tokens and carries over to the next
            // call.
            if (newTokens > 0)
            {
                _availableTokens = Math.Min(_bytesPerSecond, _availableTokens + newTokens);
                _lastRefillTicks = now;
            }
        }
    }
}
