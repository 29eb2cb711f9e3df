/*
 * Plain data shapes for one window of API statistics: a FromUtc–ToUtc range, a Series of
 * ApiStatsPoint values keyed by BucketStart with StepMinutes between buckets, and two route
 * rankings. Counts are longs, while availability and P95 latency are nullable doubles, so a point
 * or route may carry neither.
 */
namespace IxveLor.Infrastructure.ApiClient;

public sealed class ApiStatsResponse
{
    public DateTime? MeasuredSince { get; set; }
    public DateTime FromUtc { get; set; }
    public DateTime ToUtc { get; set; }
    public int StepMinutes { get; set; }
    public IReadOnlyList<int> LatencyBoundsMs { get; set; } = Array.Empty<int>();
    public IReadOnlyList<ApiStatsPoint> Series { get; set; } = Array.Empty<ApiStatsPoint>();
    public IReadOnlyList<ApiStatsRoute> TopRoutesByServerErrors { get; set; } = Array.Empty<ApiStatsRoute>();
    public IReadOnlyList<ApiStatsRoute> TopRoutesByP95 { get; set; } = Array.Empty<ApiStatsRoute>();
}

public sealed class ApiStatsPoint
{
    public DateTime BucketStart { get; set; }
    public long Total { get; set; }
    public long ServerErrors { get; set; }
    public long Aborted { get; set; }
    public long RateLimited { get; set; }
    /// <summary>
    /// Null means the bucket has no availability value, which is different from an availability of
    /// zero.
    /// </summary>
    public double? Availability { get; set; }
    public double? P95Ms { get; set; }
}

public sealed class ApiStatsRoute
{
    public string Method { get; set; } = string.Empty;
    public string Route { get; set; } = string.Empty;
    public bool IsFileTransfer { get; set; }
    public long Total { get; set; }
    public long ServerErrors { get; set; }
    public long Aborted { get; set; }
    public long RateLimited { get; set; }
    public double? Availability { get; set; }
    public double? P95Ms { get; set; }
}
