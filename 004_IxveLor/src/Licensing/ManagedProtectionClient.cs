/*
 * Sends license requests to a local named-pipe server and returns its reply as a LicenseResponse.
 * Each send stamps the SDK version on the request and makes up to two attempts. Each attempt opens
 * a fresh pipe, checks the server process with ServerProcessVerifier before writing, sends UTF-8
 * JSON and reads until a short read. Only an IOException earns a retry, and any unsuccessful
 * outcome becomes a failure response that describes the last exception chain. A companion
 * converter reads integers from JSON numbers, numeric strings or a fixed set of names.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using App.Strings;
using IxveLor.SDK;

namespace Licensing;

internal sealed class PipeRequestClient : IDisposable
{
    /// <summary>
    /// Used only for reading replies: property names match case-insensitively, numbers may arrive
    /// as strings, and enums accept camel-case names or integer values.
    /// </summary>
    private static readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
    };

    private readonly int connectTimeoutMs;
    private readonly int requestTimeoutMs;
    private readonly ILicenseLogger logger;
    /// <summary>
    /// Set by Dispose; once true, each send fails with ObjectDisposedException, while
    /// IsPipeAvailable does not check it.
    /// </summary>
    private bool disposed;
    private readonly string pipeName;
    /// <summary>
    /// Computed once per process and copied onto every outgoing request.
    /// </summary>
    private static readonly string sdkVersion = GetSdkVersion();

    /// <summary>
    /// Prefers the informational version with any suffix after '+' removed, so "1.2.3+abc" becomes
    /// "1.2.3". It falls back to the assembly version and then to a cached string, which is also
    /// used when reading the attributes throws.
    /// </summary>
    private static string GetSdkVersion()
    {
        try
        {
            var assembly = typeof(PipeRequestClient).Assembly;
            var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrEmpty(informationalVersion))
            {
                var plusIndex = informationalVersion.IndexOf('+');
                return plusIndex >= 0 ? informationalVersion[..plusIndex] : informationalVersion;
            }

            return assembly.GetName().Version?.ToString() ?? StringCache.GetString32();
        }
        catch (Exception)
        {
            return StringCache.GetString32();
        }
    }

    /// <summary>
    /// A null, empty or whitespace pipe name defers to PipeDefaults.ResolvePipeName, evaluated once
    /// here.
    /// </summary>
    public PipeRequestClient(int connectTimeoutMs = 5000, int requestTimeoutMs = 10000, ILicenseLogger logger = null, string pipeName = null)
    {
        this.connectTimeoutMs = connectTimeoutMs;
        this.requestTimeoutMs = requestTimeoutMs;
        this.logger = logger;
        this.pipeName = string.IsNullOrWhiteSpace(pipeName) ? PipeDefaults.ResolvePipeName() : pipeName;
    }

    /// <summary>
    /// Probes with a fixed 500 ms connect and is true only when a server connects and passes the
    /// trust check; every exception, including the connect timeout, becomes false.
    /// </summary>
    public bool IsPipeAvailable()
    {
        try
        {
            using var pipe = new NamedPipeClientStream(StringCache.GetString56(), pipeName, PipeDirection.InOut);
            pipe.Connect(500);
            if (!pipe.IsConnected)
            {
                return false;
            }

            return ServerProcessVerifier.IsNamedPipeServerTrusted(pipe);
        }
        catch (TimeoutException)
        {
            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Reports the response's Success flag for a MemberVisibility.Service request; any exception,
    /// including cancellation, yields false instead of propagating.
    /// </summary>
    public async Task<bool> PingAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        try
        {
            var request = new LicenseRequest
            {
                RequestType = MemberVisibility.Service
            };
            var response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
            return response.Success;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public Task<LicenseResponse> SendAsync(LicenseRequest request, CancellationToken cancellationToken = default(CancellationToken))
    {
        return SendCoreAsync(request, null, cancellationToken);
    }

    internal Task<LicenseResponse> SendAsync(LicenseRequest request, TimeSpan timeout, CancellationToken cancellationToken)
    {
        return SendCoreAsync(request, new TimeSpan?(timeout), cancellationToken);
    }

    private async Task<LicenseResponse> SendCoreAsync(LicenseRequest request, TimeSpan? timeout, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        // Mutates the caller's request object, so the version travels with every attempt.
        request.SdkVersion = sdkVersion;
        Exception lastError = null;
        // Per-attempt budget is connect plus request time, 15000 ms with the defaults; without an
        // overall timeout no stopwatch is kept and each attempt gets the full amount.
        var attemptTimeoutMs = connectTimeoutMs + requestTimeoutMs;
        var stopwatch = timeout.HasValue ? Stopwatch.StartNew() : null;
        int i;
        for (i = 0; i < 2; i++)
        {
            try
            {
                var budgetMs = attemptTimeoutMs;
                if (stopwatch != null)
                {
                    // Example: an 8000 ms overall timeout with 2500 ms spent gives this attempt
                    // min(15000, 5500) = 5500 ms. Once nothing is left, a TimeoutException is
                    // recorded unless an earlier error exists, and no further attempt is made.
                    var remainingMs = RemainingMs(timeout.Value, stopwatch);
                    if (remainingMs <= 0)
                    {
                        lastError ??= new TimeoutException($"{StringCache.GetString677()}{timeout.Value.TotalMilliseconds.ToString(StringCache.GetString678())}{StringCache.GetString679()}");
                        break;
                    }
                    budgetMs = Math.Min(attemptTimeoutMs, remainingMs);
                }
                return NormalizeResponse(await ExchangeAsync(request, budgetMs, cancellationToken).ConfigureAwait(continueOnCapturedContext: false));
            }
            catch (TimeoutException ex)
            {
                lastError = ex;
                logger?.Warning($"{StringCache.GetString680()}{i + 1}{StringCache.GetString18()}");
                break;
            }
            catch (IOException ex)
            {
                lastError = ex;
                logger?.Warning($"{StringCache.GetString682()}{i + 1}{StringCache.GetString533()}{ex.Message}");
                if (i < 1)
                {
                    // The 300 ms pause is cut to what remains of the overall budget; cancellation
                    // during this delay escapes the catch block and the method instead of
                    // producing a failure response.
                    var delayMs = stopwatch != null ? Math.Min(300, RemainingMs(timeout.Value, stopwatch)) : 300;
                    if (delayMs > 0)
                    {
                        await Task.Delay(delayMs, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                    }
                }
            }
            catch (Exception ex)
            {
                lastError = ex;
                logger?.Error($"{StringCache.GetString681()}{ex}");
                break;
            }
        }

        // The message carries the full exception chain, or a fixed text when no exception was
        // recorded.
        return LicenseResponse.CreateFailure(StringCache.GetString683(), StringCache.GetString684() + DescribeException(lastError), request.RequestId);
    }

    /// <summary>
    /// Throwing IOException makes an untrusted server count as a retryable I/O failure in
    /// SendCoreAsync.
    /// </summary>
    private static void EnsureServerTrusted(NamedPipeClientStream pipe)
    {
        if (ServerProcessVerifier.IsNamedPipeServerTrusted(pipe))
        {
            return;
        }

        throw new IOException(StringCache.GetString167());
    }

    /// <summary>
    /// Rounds up so a fraction still counts (0.8 ms left gives 1), clamps to int.MaxValue, and
    /// returns 0 once the budget is spent or overrun.
    /// </summary>
    private static int RemainingMs(TimeSpan budget, Stopwatch stopwatch)
    {
        var remaining = (budget - stopwatch.Elapsed).TotalMilliseconds;
        if (!(remaining <= 0.0))
        {
            return (int)Math.Min(2147483647.0, Math.Ceiling(remaining));
        }

        return 0;
    }

    /// <summary>
    /// Walks the InnerException chain outermost first, writing each as type name, separator and
    /// message, with another separator between entries.
    /// </summary>
    private static string DescribeException(Exception ex)
    {
        if (ex == null)
        {
            return StringCache.GetString168();
        }

        var stringBuilder = new StringBuilder();
        for (var current = ex; current != null; current = current.InnerException)
        {
            if (stringBuilder.Length > 0)
            {
                stringBuilder.Append(StringCache.GetString169());
            }

            stringBuilder.Append(current.GetType().Name).Append(StringCache.GetString12()).Append(current.Message);
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Rewrites one error code to another, compared case-insensitively; other codes and a null
    /// response pass through unchanged.
    /// </summary>
    internal static LicenseResponse NormalizeResponse(LicenseResponse response)
    {
        if (response != null && string.Equals(response.ErrorCode, StringCache.GetString170(), StringComparison.OrdinalIgnoreCase))
        {
            response.ErrorCode = StringCache.GetString116();
        }

        return response;
    }

    private async Task<LicenseResponse> ExchangeAsync(LicenseRequest request, int timeoutMs, CancellationToken cancellationToken)
    {
        // The linked source cancels after timeoutMs or when the caller cancels, and its token
        // covers connect, write, flush and every read, so the whole exchange shares one deadline.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeoutMs);
        NamedPipeClientStream pipe = null;
        try
        {
            pipe = new NamedPipeClientStream(StringCache.GetString56(), pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(connectTimeoutMs, timeoutSource.Token).ConfigureAwait(continueOnCapturedContext: false);
            // Runs before any request bytes are written, so nothing is sent to a server that fails
            // verification.
            EnsureServerTrusted(pipe);
            // Serialized with default options, unlike replies, which are read with jsonOptions.
            var text = JsonSerializer.Serialize(request);
            var bytes = Encoding.UTF8.GetBytes(text);
            await pipe.WriteAsync(bytes, timeoutSource.Token).ConfigureAwait(continueOnCapturedContext: false);
            await pipe.FlushAsync(timeoutSource.Token).ConfigureAwait(continueOnCapturedContext: false);
            var buffer = new byte[16384];
            using var received = new MemoryStream();
            int bytesRead;
            // Reading stops at the first read shorter than the 16384-byte buffer; reads of 16384
            // then 3616 bytes end the loop after the second.
            do
            {
                bytesRead = await pipe.ReadAsync(buffer, timeoutSource.Token).ConfigureAwait(continueOnCapturedContext: false);
                if (bytesRead > 0)
                {
                    received.Write(buffer, 0, bytesRead);
                }
            }
            while (bytesRead == buffer.Length);
            var json = Encoding.UTF8.GetString(received.ToArray());
            return ParseResponse(json, request);
        }
        finally
        {
            // The pipe is disposed even when connecting or reading throws.
            if (pipe != null)
            {
                await pipe.DisposeAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
        }
    }

    /// <summary>
    /// An empty reply or the JSON literal null becomes a failure tagged with the request's id,
    /// while malformed JSON throws JsonException. Version problems are only logged, and the
    /// response is still returned.
    /// </summary>
    private LicenseResponse ParseResponse(string json, LicenseRequest request)
    {
        if (string.IsNullOrEmpty(json))
        {
            return LicenseResponse.CreateFailure(StringCache.GetString171(), StringCache.GetString172(), request.RequestId);
        }

        var response = JsonSerializer.Deserialize<LicenseResponse>(json, jsonOptions);
        if (response == null)
        {
            return LicenseResponse.CreateFailure(StringCache.GetString171(), StringCache.GetString173(), request.RequestId);
        }

        if (response.IsVersionMismatch)
        {
            logger?.Warning(StringCache.GetString174() + response.MinRequiredSdkVersion);
        }

        if (response.ProtocolVersion < 3)
        {
            logger?.Warning($"{StringCache.GetString175()}{response.ProtocolVersion}{StringCache.GetString176()}{3}");
        }

        return response;
    }

    private void ThrowIfDisposed()
    {
        if (disposed)
        {
            throw new ObjectDisposedException(StringCache.GetString181());
        }
    }

    /// <summary>
    /// Only flips the flag; no pipe is held between calls, since each exchange opens and disposes
    /// its own.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
    }
}

/// <summary>
/// Reads an int from a JSON number, a numeric string, or one of a fixed set of names mapped to
/// values 0 through 15; other tokens and unknown names read as 0. Writing always emits a plain
/// number.
/// </summary>
internal class FlexibleInt32Converter : JsonConverter<int>
{
    public override int Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Number)
        {
            return reader.GetInt32();
        }
        if (reader.TokenType == JsonTokenType.String)
        {
            var value = reader.GetString();
            if (int.TryParse(value, out var number))
            {
                return number;
            }

            // Lowering with invariant culture makes the name comparison case-insensitive.
            var text = value?.ToLowerInvariant();
            if (text == StringCache.GetString32())
            {
                return 0;
            }

            if (text == StringCache.GetString182())
            {
                return 3;
            }

            if (text == StringCache.GetString184())
            {
                return 1;
            }

            if (text == StringCache.GetString186())
            {
                return 2;
            }

            if (text == StringCache.GetString183())
            {
                return 5;
            }

            if (text == StringCache.GetString188())
            {
                return 6;
            }

            if (text == StringCache.GetString190())
            {
                return 7;
            }

            if (text == StringCache.GetString192())
            {
                return 8;
            }

            if (text == StringCache.GetString193())
            {
                return 9;
            }

            if (text == StringCache.GetString194())
            {
                return 10;
            }

            if (text == StringCache.GetString185())
            {
                return 11;
            }

            if (text == StringCache.GetString196())
            {
                return 14;
            }

            if (text == StringCache.GetString187())
            {
                return 4;
            }

            if (text == StringCache.GetString189())
            {
                return 15;
            }

            if (text == StringCache.GetString195())
            {
                return 12;
            }

            if (text == StringCache.GetString191())
            {
                return 13;
            }
        }

        return 0;
    }

    public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options)
    {
        writer.WriteNumberValue(value);
    }
}
