/*
 * Holds four process-wide sliding-window limiters, one for each licensing operation. Each limiter
 * has its own lock and queue of acquisition times, so using up one limit never blocks another.
 * Only the record-write and sync limits report a retry delay.
 */
using System;

namespace Licensing
{
    /// <summary>The process-wide rate limits of the licensing operations.</summary>
    internal static class RateLimits
    {
        /// <summary>
        /// Allows ten record writes per rolling minute, so an eleventh write within sixty seconds
        /// of the first is refused.
        /// </summary>
        private static readonly RateLimiter recordWriteLimiter = new RateLimiter(10, TimeSpan.FromMinutes(1.0));

        private static readonly RateLimiter syncLimiter = new RateLimiter(5, TimeSpan.FromMinutes(1.0));

        /// <summary>
        /// Allows two checks in any thirty-second span.
        /// </summary>
        private static readonly RateLimiter checkLimiter = new RateLimiter(2, TimeSpan.FromSeconds(30.0));

        private static readonly RateLimiter readLimiter = new RateLimiter(100, TimeSpan.FromMinutes(1.0));

        public static bool TryAcquireRecordWrite()
        {
            return recordWriteLimiter.TryAcquire();
        }

        public static bool TryAcquireSync()
        {
            return syncLimiter.TryAcquire();
        }

        public static bool TryAcquireCheck()
        {
            return checkLimiter.TryAcquire();
        }

        public static bool TryAcquireRead()
        {
            return readLimiter.TryAcquire();
        }

        public static TimeSpan? GetRecordWriteRetryAfter()
        {
            return recordWriteLimiter.GetRetryAfter();
        }

        public static TimeSpan? GetSyncRetryAfter()
        {
            return syncLimiter.GetRetryAfter();
        }

        /// <summary>
        /// Clears all four windows at once.
        /// </summary>
        public static void ResetLimits()
        {
            recordWriteLimiter.Reset();
            syncLimiter.Reset();
            checkLimiter.Reset();
            readLimiter.Reset();
        }
    }
}
