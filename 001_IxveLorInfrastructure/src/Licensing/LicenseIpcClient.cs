using System.IO.Pipes;
using System.Text.Json;
using IxveLor.Infrastructure.SdkGateway;
using SdkPipe = global::Licensing.PipeDefaults;

namespace IxveLor.Infrastructure.Licensing;

/// <summary>
/// Клиент панели к каналу шлюза SDK (<see cref="IpcConstants.PipeName"/>) по протоколу SDK и плагина:
/// запрос <see cref="SdkRequest"/> в JSON, в ответ один <see cref="SdkResponse"/>. Шлюз отвечает на один
/// запрос за соединение, поэтому экземпляр открывает своё соединение на каждый запрос и закрывает его
/// после ответа. Сбой соединения и отказ шлюза уходят вызывающему исключением.
/// </summary>
public sealed class LicenseIpcClient : IDisposable
{
    private readonly string _pipeName;
    private NamedPipeClientStream? _pipe;
    private bool _disposed;

    /// <param name="pipeName">Имя канала; пустое — канал шлюза этого пользователя, как у SDK.</param>
    public LicenseIpcClient(string? pipeName = null)
    {
        _pipeName = string.IsNullOrWhiteSpace(pipeName) ? IpcConstants.PipeName : pipeName;
    }

    /// <summary>
    /// Просит шлюз забыть лицензию продукта: тот же запрос Refresh, что шлёт
    /// <c>IxveLorLicense.InvalidateCacheAsync</c> SDK, с идентификатором продукта. Шлюз убирает продукт
    /// из своего кэша лицензий до ответа, так что следующая проверка идёт к серверу.
    /// </summary>
    public async Task InvalidateCacheByProductIdAsync(Guid productId, CancellationToken ct = default)
    {
        SdkResponse reply = await SendAsync(new SdkRequest
        {
            RequestId = Guid.NewGuid().ToString("N"),
            RequestType = SdkRequestType.Refresh,
            ProtocolVersion = SdkProtocol.Version,
            ProductId = productId,
        }, ct).ConfigureAwait(false);

        if (!reply.Success)
        {
            throw new InvalidOperationException(
                $"The gateway refused to drop the licence of product {productId}: {reply.ErrorCode} {reply.ErrorMessage}".TrimEnd());
        }
    }

    private async Task<SdkResponse> SendAsync(SdkRequest request, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(SdkPipe.DefaultConnectTimeoutMs + SdkPipe.DefaultRequestTimeoutMs);

        NamedPipeClientStream pipe = new(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        _pipe = pipe;
        try
        {
            await pipe.ConnectAsync(SdkPipe.DefaultConnectTimeoutMs, timeout.Token).ConfigureAwait(false);
            await pipe.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(request), timeout.Token).ConfigureAwait(false);
            await pipe.FlushAsync(timeout.Token).ConfigureAwait(false);

            // Шлюз закрывает соединение после ответа: читается всё до конца потока.
            using MemoryStream received = new();
            await pipe.CopyToAsync(received, SdkPipe.BufferSize, timeout.Token).ConfigureAwait(false);
            if (received.Length == 0)
            {
                throw new IOException("The gateway closed the connection without a reply");
            }

            return JsonSerializer.Deserialize<SdkResponse>(received.ToArray())
                   ?? throw new IOException("The gateway sent an empty reply");
        }
        finally
        {
            _pipe = null;
            await pipe.DisposeAsync().ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _pipe?.Dispose();
    }
}
