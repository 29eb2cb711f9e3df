namespace IxveLor.Infrastructure.ApiClient;

public class InstallationResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// HTTP status code from the server (0 if the failure was client-side).
    /// Used by callers to decide retry behavior — 5xx / 401 / 408 / 429 are
    /// worth re-signing and retrying; 4xx validation errors are terminal.
    /// </summary>
    public int StatusCode { get; set; }

    /// <summary>
    /// True when the failure looks transient (5xx, 401, 408, 429) — caller
    /// should re-sign the token and try again. False for terminal errors
    /// (4xx validation, business-logic refusal) where retrying won't help.
    /// </summary>
    public bool IsRetryableFailure => !IsSuccess && (
        StatusCode == 0  // transport-level (timeout, DNS, connection refused)
        || StatusCode >= 500
        || StatusCode == 401
        || StatusCode == 408
        || StatusCode == 429);

    /// <summary>
    /// True when the server signalled that our session/token is no longer
    /// valid — the caller should redirect to login rather than retry.
    /// </summary>
    public bool SessionExpired { get; set; }

    public static InstallationResult Success() => new() { IsSuccess = true };
    /// <summary>
    /// If statusCode is left at its default of 0, the result is reported as retryable.
    /// </summary>
    public static InstallationResult Failure(string code, string message, int statusCode = 0) =>
        new() { IsSuccess = false, ErrorCode = code, ErrorMessage = message, StatusCode = statusCode };
}

public class InstallationResult<T> : InstallationResult
{
    public T? Data { get; set; }

    /// <summary>
    /// Data may still be null when T is a nullable type; IsSuccess alone marks success.
    /// </summary>
    public static InstallationResult<T> Success(T data) =>
        new() { IsSuccess = true, Data = data };
    /// <summary>
    /// The new modifier hides the base Failure method so that the generic type is returned; calling
    /// it through the base type yields a result with no Data.
    /// </summary>
    public static new InstallationResult<T> Failure(string code, string message, int statusCode = 0) =>
        new() { IsSuccess = false, ErrorCode = code, ErrorMessage = message, StatusCode = statusCode };
}
