using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using IxveLor.Infrastructure.Diagnostics;

namespace IxveLor.Infrastructure.Wpf.Controls;

    /// <summary>
    /// Disk-cache-backed implementation of <see cref="IProductIconImage"/>.
    /// The bitmap is decoded ONCE and exposed through
    /// <see cref="Source"/>.
    ///
    /// The constructor kicks the (mockable) fetch off on a background task without
    /// ever blocking the calling — UI — thread. A fresh cached
    /// copy is decoded without touching the network. A
    /// corrupted/undecodable cached file is deleted and downloaded again.
    /// </summary>
    public sealed class CachedIconImage : IProductIconImage
    {
        /// <summary>
        /// Test seam: when set, it replaces the shared <see cref="HttpClient"/> transport.
        /// </summary>
        public static Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>>? HttpSender
        {
            get => httpSender;
            set => httpSender = value;
        }

        // Injectable clock, symmetric with HttpSender.
        public static Func<DateTime> UtcNow
        {
            get => utcNow;
            set => utcNow = value;
        }

        /// <summary>
        /// The two-phase CancellationToken pattern: the wait for the response headers
        /// is bounded by this timeout, the body by <see cref="BodyStallTimeout"/>.
        /// </summary>
        public static TimeSpan HeadersTimeout
        {
            get => headersTimeout;
            set => headersTimeout = value;
        }

        /// <summary>The between-chunk stall guard, REFRESHED after every chunk
        /// (not a wall-clock-total window).</summary>
        public static TimeSpan BodyStallTimeout
        {
            get => bodyStallTimeout;
            set => bodyStallTimeout = value;
        }

        private static Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>>? httpSender;
        private static Func<DateTime> utcNow = () => DateTime.UtcNow;
        private static TimeSpan headersTimeout = TimeSpan.FromSeconds(20);
        private static TimeSpan bodyStallTimeout = TimeSpan.FromSeconds(20);
        // One long-lived client by design — socket pooling across the catalog's
        // dozens of icons. The per-call windows below are the cancellation
        // mechanism; the client-level Timeout is deliberately infinite.
        private static readonly HttpClient Http = new()
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };

        private readonly Uri uri;
        private readonly int decodePixelWidth;
        private readonly IconDiskCache diskCache;
        private readonly string cacheKey;
        private ImageSource? bitmap;
        private volatile bool bitmapDecoded;
        private volatile bool downloading = true;

        /// <summary>The bitmap, or <see langword="null"/> until decoded.</summary>
        public ImageSource? Source => bitmap;

        /// <summary>Whether the fetch is still in flight.</summary>
        public bool IsDownloading => downloading;

        /// <summary>
        /// The background fetch started by the constructor, so callers can await it.
        /// </summary>
        public Task BackgroundWork { get; private set; } = Task.CompletedTask;

        public event EventHandler? DownloadCompleted;
        public event EventHandler? DownloadFailed;
        public event EventHandler? DecodeFailed;

        public CachedIconImage(Uri uri, int decodePixelWidth, IconDiskCache cache)
        {
            this.uri = uri;
            this.decodePixelWidth = decodePixelWidth;
            this.diskCache = cache;
            this.cacheKey = IconDiskCache.KeyFor(uri);
            // Task.Run keeps the disk read and decode off the calling thread. Events raised from
            // the fetch therefore arrive on a thread-pool thread.
            this.BackgroundWork = Task.Run(this.FetchIconAsync);
        }

        /// <summary>
        /// A fresh cache hit skips the network entirely; a STALE
        /// one additionally starts a conditional revalidation (If-None-Match) that is
        /// not awaited. A miss or an undecodable cached file leads to a plain download.
        /// </summary>
        private async Task FetchIconAsync()
        {
            if (this.diskCache.TryRead(this.cacheKey, out byte[] cachedBytes, out IconCacheMeta? meta, UtcNow()))
            {
                if (this.TryDecodeBitmap(cachedBytes))
                {
                    // A STALE hit schedules its conditional revalidation and never
                    // blocks the UI swap.
                    if (meta is not null && UtcNow() - meta.FetchedAtUtc >= this.diskCache.RevalidateAfter)
                    {
                        // Not awaited, so FetchIconAsync returns as soon as the cached bitmap is
                        // shown. Any failure in the revalidation is handled inside
                        // FetchIconBytesAsync and leaves the cached bitmap in place.
                        _ = this.FetchIconBytesAsync(conditional: true, meta.ETag);
                    }
                    return;
                }

                // Corrupted/undecodable cached file → delete and fall through
                // to a fresh download.
                this.diskCache.Delete(this.cacheKey);
            }

            // Reached on a cache miss or after an undecodable cached file was deleted.
            await this.FetchIconBytesAsync(conditional: false, null).ConfigureAwait(false);
        }

        /// <summary>Performs the conditional/plain GET, persists on 200, and only
        /// ever marks revalidation on a genuine 304 — never because the fetch
        /// merely failed. Any failure is recorded and, unless a bitmap is already
        /// shown, leaves the placeholder.</summary>
        private async Task FetchIconBytesAsync(bool conditional, string? etag)
        {
            try
            {
                using HttpRequestMessage request
                    = new HttpRequestMessage(HttpMethod.Get, this.uri);
                // An empty or missing ETag sends an unconditional GET even on a revalidation, so a
                // 304 is not expected for it.
                if (conditional && !string.IsNullOrEmpty(etag))
                {
                    request.Headers.TryAddWithoutValidation(
                        "If-None-Match", etag
                    );
                }

                // The two-phase token: headers bounded by HeadersTimeout up front,
                // then the body by BodyStallTimeout, REFRESHED after every chunk — so a
                // slow-but-STREAMING fetch is not truncated while a server that stops
                // mid-body still trips a cancellation (and is Recorded below).
                using CancellationTokenSource cancel = new CancellationTokenSource(HeadersTimeout);
                // ResponseHeadersRead returns at headers; the body is streamed below.
                HttpResponseMessage response = HttpSender is not null
                    ? await HttpSender(request, cancel.Token).ConfigureAwait(false)
                    : await Http.SendAsync(
                        request, HttpCompletionOption.ResponseHeadersRead,
                        cancel.Token
                    ).ConfigureAwait(false);
                using (response)
                {
                    // A 304 only counts when an If-None-Match request was sent. On a plain
                    // download it falls through to EnsureSuccessStatusCode and becomes a failure.
                    if (conditional
                        && response.StatusCode == HttpStatusCode.NotModified)
                    {
                        // Only a genuine 304 refreshes the timestamp, so a failed revalidation
                        // leaves the entry stale and it is retried on the next load.
                        this.diskCache.MarkRevalidated(this.cacheKey, UtcNow());
                        return;
                    }

                    response.EnsureSuccessStatusCode();
                    byte[] bytes = await ReadBodyAsync(response).ConfigureAwait(false);
                    if (!this.TryDecodeBitmap(bytes))
                    {
                        // Freshly downloaded bytes themselves undecodable (e.g. a
                        // captive-portal HTML page) — NEVER swap a broken thumbnail
                        // in; keep the placeholder, or the cached icon already shown.
                        this.DecodeFailed?.Invoke(this, EventArgs.Empty);
                        if (!this.bitmapDecoded)
                        {
                            this.FailClosedToPlaceholder();
                        }
                        return;
                    }

                    // Bytes are written to disk only after they decode, so the cache never holds a
                    // file this class has already seen fail.
                    this.diskCache.Write(
                        this.cacheKey, uri.ToString(), bytes,
                        response.Headers.ETag?.ToString(), UtcNow()
                    );
                }
            }
            catch (Exception ex)
            {
                // Every exception from the send, the status check, the body read or the cache
                // write ends here, including cancellations from either timeout.
                FailureFunnel.Record(ex, "<unreadable-1>", "<unreadable-2>", null);
                // A bitmap already decoded means the real icon is shown; flagging
                // failure here would rebind the placeholder OVER it. Only flag
                // failure while no bitmap has been decoded.
                if (!this.bitmapDecoded)
                {
                    this.FailClosedToPlaceholder();
                }
            }
        }

        /// <summary>Streams the response body in chunks, cancelling when no chunk
        /// arrives within <see cref="BodyStallTimeout"/>.</summary>
        private static async Task<byte[]> ReadBodyAsync(HttpResponseMessage response)
        {
            using CancellationTokenSource stall = new CancellationTokenSource(BodyStallTimeout);
            using Stream body = await response.Content.ReadAsStreamAsync(stall.Token).ConfigureAwait(false);
            MemoryStream buffer = new MemoryStream();
            // 64 KiB per read. The stall window is measured per read, not per byte.
            byte[] chunk = new byte[64 * 1024];
            int read;
            while ((read = await body.ReadAsync(chunk.AsMemory(0, chunk.Length), stall.Token).ConfigureAwait(false)) > 0)
            {
                buffer.Write(chunk, 0, read);
                // Re-arms the stall window after every chunk. With a 20 s window, a body that
                // trickles in one chunk every 10 s runs to completion, while 20 s with no chunk
                // cancels the read.
                stall.CancelAfter(BodyStallTimeout);
            }

            return buffer.ToArray();
        }

        private bool TryDecodeBitmap(byte[] bytes)
        {
            try
            {
                var image = new BitmapImage();
                using var stream = new MemoryStream(bytes);
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the MemoryStream can be
                // disposed when this method returns without losing the pixels.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.DecodePixelWidth = decodePixelWidth;
                image.EndInit();
                // Freezing makes the bitmap usable from the UI thread even though it was decoded
                // on the background task that runs the fetch.
                image.Freeze();

                this.bitmap = image;
                this.downloading = false;
                // Set after bitmap and downloading, so a reader that sees bitmapDecoded true also
                // sees the bitmap in place. The failure path relies on this flag to keep a shown
                // icon.
                this.bitmapDecoded = true;
                this.DownloadCompleted?.Invoke(this, EventArgs.Empty);
                return true;
            }
            catch (Exception ex) when (ex is IOException or FormatException
                                      or NotSupportedException
                                      or InvalidOperationException or OutOfMemoryException)
            {
                // Only decode-type failures are swallowed here. Any other exception reaches the
                // caller.
                return false;
            }
        }

        // Flips the state machine out of "downloading" with NO bitmapDecoded flag,
        // so the placeholder remains, and raises DownloadFailed.
        private void FailClosedToPlaceholder()
        {
            this.downloading = false;
            this.DownloadFailed?.Invoke(this, EventArgs.Empty);
        }
    }
