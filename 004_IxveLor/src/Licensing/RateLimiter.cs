using System;
using System.Collections.Generic;

namespace Licensing
{
    /// <summary>Allows a fixed number of acquisitions within a sliding time window.</summary>
    internal sealed class RateLimiter
    {
        private readonly int limit;

        private readonly TimeSpan window;

        private readonly Queue<DateTime> timestamps;

        private readonly object sync = new object();

        public RateLimiter(int limit, TimeSpan window)
        {
            this.limit = limit;
            this.window = window;
            timestamps = new Queue<DateTime>();
        }

        /// <summary>Takes one slot if the window has room.</summary>
        /// <returns><c>true</c> if a slot was taken.</returns>
        public bool TryAcquire()
        {
            lock (sync)
            {
                DateTime now = DateTime.UtcNow;
                DateTime cutoff = now - window;
                // Entries older than the window are dropped; an entry exactly at the cutoff still
                // counts.
                while (timestamps.Count > 0 && timestamps.Peek() < cutoff)
                {
                    timestamps.Dequeue();
                }

                // A limit of 0 or less denies every request.
                if (timestamps.Count >= limit)
                {
                    return false;
                }

                timestamps.Enqueue(now);
                return true;
            }
        }

        /// <summary>Gets how long until the next slot frees up.</summary>
        /// <returns><c>null</c> if a slot is free now.</returns>
        public TimeSpan? GetRetryAfter()
        {
            lock (sync)
            {
                if (timestamps.Count < limit)
                {
                    return null;
                }

                // The wait is until the oldest entry leaves the window; for example, with a 1
                // minute window and the oldest entry 40 seconds ago, it returns about 20 seconds.
                TimeSpan wait = timestamps.Peek() + window - DateTime.UtcNow;
                if (wait > TimeSpan.Zero)
                {
                    return wait;
                }

                return null;
            }
        }

        /// <summary>Frees every slot.</summary>
        public void Reset()
        {
            lock (sync)
            {
                timestamps.Clear();
            }
        }
    }
}
