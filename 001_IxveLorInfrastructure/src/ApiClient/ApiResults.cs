namespace IxveLor.Infrastructure.ApiClient;

// Domain wrappers over ApiResponse<T>, one per client family, after the pattern of
// InstallationResult<T> and FavoritesResult<T>: success flag, payload, and the server's
// error code and message.

/// <summary>Result of a LicenseApiClient call.</summary>
public class LicenseApiResult<T>
{
    public bool IsSuccess { get; set; }
    public T? Data { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public int StatusCode { get; set; }
}

/// <summary>Result of a PaymentApiClient call.</summary>
public class PaymentResult<T>
{
    public bool IsSuccess { get; set; }
    public T? Data { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public int StatusCode { get; set; }
}

/// <summary>Result of an AdminApiClient call.</summary>
public class AdminResult<T>
{
    public bool IsSuccess { get; set; }
    public T? Data { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public int StatusCode { get; set; }
}

/// <summary>Result of a DeveloperApiClient call.</summary>
public class DeveloperResult<T>
{
    public bool IsSuccess { get; set; }
    public T? Data { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public int StatusCode { get; set; }
}

/// <summary>One page of a server-side list.</summary>
public class PagedResult<T>
{
    public List<T> Items { get; set; } = new();
    public int TotalCount { get; set; }
    /// <summary>1-based page number.</summary>
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int TotalPages { get; set; }
    public bool HasNextPage => Page < TotalPages;
}
