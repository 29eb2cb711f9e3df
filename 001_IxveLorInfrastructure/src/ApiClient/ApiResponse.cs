namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Outcome of one call through <see cref="IxveLorApiClient"/>: the deserialized body on success,
/// or the server's error code and message (RFC 7807) on failure. Status 0 means no HTTP response
/// was received (see <see cref="TransportFailure"/>).
/// </summary>
public class ApiResponse<T>
{
    public bool IsSuccess { get; set; }
    public T? Data { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>HTTP status; 0 when the request never got an answer.</summary>
    public int StatusCode { get; set; }

    /// <summary>The server's Retry-After (429/503), when it sent one.</summary>
    public TimeSpan? RetryAfter { get; set; }

    /// <summary>The <c>signedDenial</c> document of an error body, when the server signed its refusal.</summary>
    public ServerSignedDenial? SignedDenial { get; set; }
}
