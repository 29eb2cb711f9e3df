using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Serialization;
using IxveLor.Infrastructure.SharedSettings;
using Microsoft.Win32.SafeHandles;

namespace IxveLor.Infrastructure.SdkGateway;

/// <summary>
/// The panel's end of the SDK gateway pipe (<see cref="IpcConstants.PipeName"/>): one JSON request and one JSON
/// reply per connection, answered by <see cref="SdkRequestHandler"/>.
/// </summary>
/// <remarks>
/// The pipe is taken as its first instance. When another process holds it, the owner record decides what happens:
/// only a stuck panel of this session (<see cref="StaleOwnerVerdict.KillOwner"/>) is killed and the pipe taken
/// over; every other case is reported through <see cref="TakeoverRefused"/>. Clients are served only when they run
/// as this user (the pipe is current-user-only, and on Windows the client process is checked through
/// <see cref="IPeerIdentityChecker"/>).
/// </remarks>
public sealed class SdkGatewayService : IDisposable
{
    /// <summary>The panel's process name, the only owner a takeover may kill.</summary>
    public const string PanelProcessName = "IxveLor.UserPanel";

    /// <summary>A connection that has not sent its request and received its reply by then is closed.</summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    private const int ReadBufferSize = 16384;

    private static readonly JsonSerializerOptions ReplyOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly SdkRequestHandler _handler;
    private readonly string _pipeName;
    private readonly IPeerIdentityChecker? _peers;
    private readonly IGatewayProcessTable _processes;
    private readonly GatewayOwnerRecordStore _ownerRecords;
    private readonly ConcurrentDictionary<Task, byte> _inFlight = new();
    private CancellationTokenSource? _cts;
    private Task? _listenTask;
    private ProcessIdentity? _self;

    public SdkGatewayService(
        SdkRequestHandler handler,
        string? pipeName = null,
        IPeerIdentityChecker? peerChecker = null,
        IGatewayProcessTable? processes = null,
        string? ownerRecordDirectory = null)
    {
        _handler = handler ?? throw new ArgumentNullException(nameof(handler));
        _pipeName = string.IsNullOrWhiteSpace(pipeName) ? IpcConstants.PipeName : pipeName;
        _peers = peerChecker ?? (OperatingSystem.IsWindows() ? new WindowsPeerIdentityChecker() : null);
        _processes = processes ?? new SystemGatewayProcessTable();
        _ownerRecords = new GatewayOwnerRecordStore(
            ownerRecordDirectory ?? GatewayOwnerRecordStore.DefaultDirectory, _pipeName, _processes.Current().SessionId);
    }

    /// <summary>Raised when a client connects, before its request is read.</summary>
    public event EventHandler? ClientConnected;

    /// <summary>Raised when a connection has been answered and closed.</summary>
    public event EventHandler? ClientDisconnected;

    /// <summary>Raised when the pipe is held by another process that may not be killed, or could not be.</summary>
    public event EventHandler<GatewayTakeoverRefusedEventArgs>? TakeoverRefused;

    /// <summary>
    /// The plug-ins connected to the panel. Each pipe connection lasts one request, so the count that stays
    /// meaningful between requests is that of the registered plug-ins.
    /// </summary>
    public int ActiveConnections => _handler.Plugins.ActivePlugins.Count;

    public string PipeName => _pipeName;

    /// <summary>Starts listening in the background; whether the pipe could be taken is known later.</summary>
    public void Start()
    {
        if (_listenTask != null)
        {
            return;
        }

        _cts = new CancellationTokenSource();
        CancellationToken token = _cts.Token;
        _listenTask = Task.Run(() => ListenAsync(token));
    }

    public async Task StopAsync()
    {
        CancellationTokenSource? cts = _cts;
        if (cts == null)
        {
            return;
        }

        cts.Cancel();
        try
        {
            Task[] pending = _listenTask == null ? _inFlight.Keys.ToArray() : [_listenTask, .. _inFlight.Keys];
            await Task.WhenAll(pending).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException)
        {
            IpcDiagLog.Write("SdkGateway: stop did not wait for every connection: " + ex.GetType().Name);
        }

        if (_self != null)
        {
            _ownerRecords.DeleteIfOwnedBy(_self);
        }
    }

    public void Dispose()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    private async Task ListenAsync(CancellationToken ct)
    {
        NamedPipeServerStream? server = TakePipe();
        if (server == null)
        {
            return;
        }

        _self = _processes.Current();
        _ownerRecords.Write(new GatewayOwnerRecord(
            _self.Id, _self.StartTimeUtc, _self.SessionId, _self.Name, SharedPaths.InstanceSuffix));
        IpcDiagLog.Write("SdkGateway: listening on the gateway pipe");

        while (!ct.IsCancellationRequested)
        {
            try
            {
                await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (IOException ex)
            {
                IpcDiagLog.Write(ex, "SdkGateway: a connection failed before its request");
                NamedPipeServerStream failed = server;
                server = await NextInstanceAsync(ct).ConfigureAwait(false);
                failed.Dispose();
                if (server == null) return;
                continue;
            }

            NamedPipeServerStream connected = server;
            // The next instance is opened before this one is served and closed: with none left open the name
            // itself closes, and a client connecting just then is reset.
            server = await NextInstanceAsync(ct).ConfigureAwait(false);
            Task serving = ServeAsync(connected, ct);
            _inFlight[serving] = 0;
            _ = serving.ContinueWith(t => _inFlight.TryRemove(t, out _), TaskScheduler.Default);
            if (server == null) return;
        }

        server.Dispose();
    }

    /// <summary>Opens the first instance of the pipe, taking it over from a stuck panel when the policy allows.</summary>
    private NamedPipeServerStream? TakePipe()
    {
        try
        {
            return CreateInstance(first: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            IpcDiagLog.Write("SdkGateway: the pipe is held by another process: " + ex.GetType().Name);
        }

        OwnerRecordRead read = _ownerRecords.Read();
        StaleOwnerVerdict verdict = StaleOwnerPolicy.Decide(read, _processes, PanelProcessName);
        bool killed = false;
        if (verdict == StaleOwnerVerdict.KillOwner && read.Record is { } owner)
        {
            killed = _processes.Kill(new ProcessIdentity(owner.ProcessId, owner.ProcessStartTimeUtc, owner.SessionId, owner.ProcessName));
            if (killed)
            {
                try
                {
                    IpcDiagLog.Write($"SdkGateway: stuck panel {owner.ProcessId} killed, taking the pipe over");
                    return CreateInstance(first: true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    IpcDiagLog.Write(ex, "SdkGateway: the pipe stayed taken after the owner was killed");
                }
            }
        }
        else if (verdict is StaleOwnerVerdict.NoRecord or StaleOwnerVerdict.OwnerProcessGone
                 or StaleOwnerVerdict.ProcessIdReused or StaleOwnerVerdict.OwnerIsThisProcess)
        {
            // The record names no live panel, yet the name is taken: a live process we know nothing of holds it.
            verdict = StaleOwnerVerdict.HostAlive;
        }

        IpcDiagLog.Write($"SdkGateway: takeover refused ({verdict}, owner killed: {killed})");
        TakeoverRefused?.Invoke(this, new GatewayTakeoverRefusedEventArgs(verdict, killed));
        return null;
    }

    private async Task<NamedPipeServerStream?> NextInstanceAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                return CreateInstance(first: false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                IpcDiagLog.Write(ex, "SdkGateway: could not open the next pipe instance");
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        return null;
    }

    private NamedPipeServerStream CreateInstance(bool first)
    {
        PipeOptions options = PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly;
        if (first)
        {
            options |= PipeOptions.FirstPipeInstance;
        }

        return new NamedPipeServerStream(
            _pipeName,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            options,
            ReadBufferSize,
            ReadBufferSize);
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        ClientConnected?.Invoke(this, EventArgs.Empty);
        try
        {
            using (pipe)
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                timeout.CancelAfter(RequestTimeout);
                if (!IsPeerTrusted(pipe))
                {
                    IpcDiagLog.Write("SdkGateway: connection from an untrusted process closed unanswered");
                    return;
                }

                byte[] requestBytes = await ReadRequestAsync(pipe, timeout.Token).ConfigureAwait(false);
                SdkResponse response = await AnswerAsync(requestBytes, timeout.Token).ConfigureAwait(false);
                byte[] reply = JsonSerializer.SerializeToUtf8Bytes(response, ReplyOptions);
                await pipe.WriteAsync(reply, timeout.Token).ConfigureAwait(false);
                await pipe.FlushAsync(timeout.Token).ConfigureAwait(false);
                if (OperatingSystem.IsWindows())
                {
                    pipe.WaitForPipeDrain();
                }
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
        {
            IpcDiagLog.Write("SdkGateway: connection ended early: " + ex.GetType().Name);
        }
        catch (Exception ex)
        {
            IpcDiagLog.Write(ex, "SdkGateway: request failed");
        }
        finally
        {
            ClientDisconnected?.Invoke(this, EventArgs.Empty);
        }
    }

    private async Task<SdkResponse> AnswerAsync(byte[] requestBytes, CancellationToken ct)
    {
        SdkRequest? request;
        try
        {
            request = JsonSerializer.Deserialize<SdkRequest>(requestBytes, InfrastructureJsonOptions.IpcRequest);
        }
        catch (JsonException ex)
        {
            IpcDiagLog.Write("SdkGateway: unreadable request: " + ex.Message);
            return RefusalWriter.Failure(null, RefusalWriter.InvalidRequest);
        }

        return request == null
            ? RefusalWriter.Failure(null, RefusalWriter.InvalidRequest)
            : await _handler.HandleAsync(request, ct).ConfigureAwait(false);
    }

    /// <summary>Reads until one whole JSON value has arrived or the client stops writing.</summary>
    internal static async Task<byte[]> ReadRequestAsync(Stream pipe, CancellationToken ct)
    {
        using MemoryStream received = new();
        byte[] buffer = new byte[ReadBufferSize];
        while (true)
        {
            int read = await pipe.ReadAsync(buffer, ct).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            received.Write(buffer, 0, read);
            if (IsCompleteJson(received.GetBuffer().AsSpan(0, (int)received.Length)))
            {
                break;
            }
        }

        return received.ToArray();
    }

    private static bool IsCompleteJson(ReadOnlySpan<byte> data)
    {
        Utf8JsonReader reader = new(data, isFinalBlock: false, state: default);
        try
        {
            while (reader.Read())
            {
                if (reader.CurrentDepth == 0 && reader.TokenType is JsonTokenType.EndObject or JsonTokenType.EndArray)
                {
                    return true;
                }
            }
        }
        catch (JsonException)
        {
            // Malformed text will not become whole by reading on; it is answered as unreadable.
            return true;
        }

        return false;
    }

    private bool IsPeerTrusted(NamedPipeServerStream pipe)
    {
        if (_peers == null || !OperatingSystem.IsWindows())
        {
            // Elsewhere the current-user-only pipe is the check.
            return true;
        }

        return GetNamedPipeClientProcessId(pipe.SafePipeHandle, out uint processId)
               && _peers.IsTrustedClient((int)processId);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);
}
