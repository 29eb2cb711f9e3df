using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Serialization;

namespace IxveLor.Infrastructure.SdkGateway;

/// <summary>What a second launch of the panel asks the running one to do.</summary>
public sealed class InstanceCommand
{
    /// <summary>"show", "navigate", "hide" or "noop".</summary>
    [JsonPropertyName("action")] public string? Action { get; set; }

    /// <summary>For "navigate": the ixvelor:// link without its scheme.</summary>
    [JsonPropertyName("navigateTo")] public string? NavigateTo { get; set; }
}

/// <summary>
/// The running panel's pipe for commands from a second launch in the same session: one JSON command per
/// connection, acknowledged with one byte once it has been read.
/// </summary>
public sealed class InstanceCommandListener
{
    /// <summary>How long a second launch waits for the running panel to take its command.</summary>
    public static readonly TimeSpan DeliveryWait = TimeSpan.FromSeconds(5);

    private const byte Ack = 1;

    private readonly string _pipeName;
    private CancellationTokenSource? _cts;

    public InstanceCommandListener(string pipeName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);
        _pipeName = pipeName;
    }

    public event EventHandler<InstanceCommand>? CommandReceived;

    /// <summary>The name for this Windows session and install, so other sessions and installs never meet.</summary>
    public static string PipeNameForCurrentSession(string baseName, string instanceSuffix)
    {
        using Process self = Process.GetCurrentProcess();
        return $"{baseName}.{self.SessionId}{instanceSuffix}";
    }

    public void Start()
    {
        if (_cts != null)
        {
            return;
        }

        _cts = new CancellationTokenSource();
        CancellationToken token = _cts.Token;
        _ = Task.Run(() => ListenAsync(token));
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    /// <summary>True when the running panel read the command within the wait.</summary>
    public static bool TrySend(string pipeName, InstanceCommand command, TimeSpan wait)
    {
        ArgumentNullException.ThrowIfNull(command);
        try
        {
            using var timeout = new CancellationTokenSource(wait);
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            pipe.ConnectAsync(timeout.Token).GetAwaiter().GetResult();
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(command);
            pipe.WriteAsync(bytes, timeout.Token).AsTask().GetAwaiter().GetResult();
            pipe.FlushAsync(timeout.Token).GetAwaiter().GetResult();
            byte[] ack = new byte[1];
            return pipe.ReadAsync(ack, timeout.Token).AsTask().GetAwaiter().GetResult() == 1 && ack[0] == Ack;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException or OperationCanceledException)
        {
            IpcDiagLog.Write("InstanceCommandListener: command not delivered: " + ex.GetType().Name);
            return false;
        }
    }

    private async Task ListenAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
                byte[] request = await SdkGatewayService.ReadRequestAsync(pipe, ct).ConfigureAwait(false);
                InstanceCommand? command = JsonSerializer.Deserialize<InstanceCommand>(request, InfrastructureJsonOptions.IpcRequest);
                pipe.WriteByte(Ack);
                await pipe.FlushAsync(ct).ConfigureAwait(false);
                if (command != null)
                {
                    CommandReceived?.Invoke(this, command);
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                IpcDiagLog.Write("InstanceCommandListener: " + ex.GetType().Name + ": " + ex.Message);
                try
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(500), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
    }
}
