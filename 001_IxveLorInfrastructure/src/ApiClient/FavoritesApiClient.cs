/*
 * Wraps a shared API client to read and change the current user's favorites over HTTP, and turns
 * each ApiResponse into a FavoritesResult or FavoritesResult<T>. Missing error codes or messages
 * fall back to "ERROR" and "Unknown error". IsFavoriteAsync has no endpoint of its own, so it
 * fetches the whole list through GetFavoritesAsync and searches it locally. Result objects can
 * only be built through their Success and Failure factories.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Client API für Favoriten/Wunschliste.
/// </summary>
public class FavoritesApiClient
{
    private readonly IxveLorApiClient _apiClient;

    public FavoritesApiClient(IxveLorApiClient apiClient)
    {
        // Rejecting null here means no other method has to check _apiClient before calling it.
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
    }

    /// <summary>
    /// Holt alle Favoriten des aktuellen Benutzers.
    /// GET /api/user/favorites
    /// </summary>
    public async Task<FavoritesResult<List<FavoriteProductDto>>> GetFavoritesAsync(CancellationToken ct = default)
    {
        var response = await _apiClient.GetAsync<List<FavoriteProductDto>>("/api/user/favorites", ct);
        return ToFavoritesResult(response);
    }

    /// <summary>
    /// Fügt ein Produkt zu den Favoriten hinzu.
    /// POST /api/user/favorites/{productId}
    /// </summary>
    public async Task<FavoritesResult> AddToFavoritesAsync(Guid productId, CancellationToken ct = default)
    {
        // The request body is null, so the product id in the path is the only data sent, and
        // ToFavoritesResultBase discards any payload that comes back.
        var response = await _apiClient.PostAsync<object>($"/api/user/favorites/{productId}", null, ct);
        return ToFavoritesResultBase(response);
    }

    /// <summary>
    /// Entfernt ein Produkt aus den Favoriten.
    /// DELETE /api/user/favorites/{productId}
    /// </summary>
    public async Task<FavoritesResult> RemoveFromFavoritesAsync(Guid productId, CancellationToken ct = default)
    {
        var response = await _apiClient.DeleteAsync<object>($"/api/user/favorites/{productId}", ct);
        return ToFavoritesResultBase(response);
    }

    /// <summary>
    /// Prüft, ob ein Produkt in den Favoriten ist.
    /// </summary>
    public async Task<FavoritesResult<bool>> IsFavoriteAsync(Guid productId, CancellationToken ct = default)
    {
        // Each call downloads every favorite, so its cost grows with the length of the user's
        // list.
        try
        {
            // Da es keinen eigenen Endpoint gibt, holen wir alle Favoriten und prüfen
            var result = await GetFavoritesAsync(ct);
            if (result.IsSuccess && result.Data != null)
            {
                // The match is on ProductId, not FavoriteId, so a product id passed in is found
                // whatever its favorite entry's id is.
                return FavoritesResult<bool>.Success(result.Data.Exists(f => f.ProductId == productId));
            }
            // A failed fetch, or a successful one with null Data, also yields Success(false), so
            // the result alone does not show whether the lookup worked.
            return FavoritesResult<bool>.Success(false);
        }
        catch
        {
            // Every exception, including an OperationCanceledException raised through ct, is
            // turned into Success(false) the same way.
            return FavoritesResult<bool>.Success(false);
        }
    }

    /// <summary>
    /// Holt die Anzahl der Favoriten.
    /// GET /api/user/favorites/count
    /// </summary>
    public async Task<FavoritesResult<int>> GetFavoritesCountAsync(CancellationToken ct = default)
    {
        var response = await _apiClient.GetAsync<FavoritesCountDto>("/api/user/favorites/count", ct);
        // A success with null Data is reported as a failure here, while ToFavoritesResult passes
        // null Data through as a success.
        if (response.IsSuccess && response.Data != null)
        {
            return FavoritesResult<int>.Success(response.Data.Count);
        }
        return FavoritesResult<int>.Failure(response.ErrorCode ?? "ERROR", response.ErrorMessage ?? "Unknown error");
    }

    /// <summary>
    /// Used where only the outcome matters; T only fixes the response type, and its Data is never
    /// read.
    /// </summary>
    private static FavoritesResult ToFavoritesResultBase<T>(ApiResponse<T> response)
    {
        if (response.IsSuccess)
            return FavoritesResult.Success();
        return FavoritesResult.Failure(response.ErrorCode ?? "ERROR", response.ErrorMessage ?? "Unknown error");
    }

    private static FavoritesResult<T> ToFavoritesResult<T>(ApiResponse<T> response)
    {
        // Data is passed on as is, so a success may still carry null Data.
        if (response.IsSuccess)
            return FavoritesResult<T>.Success(response.Data);
        return FavoritesResult<T>.Failure(response.ErrorCode ?? "ERROR", response.ErrorMessage ?? "Unknown error");
    }
}

/// <summary>
/// Ergebnis einer Favoriten-Operation.
/// </summary>
public class FavoritesResult
{
    public bool IsSuccess { get; protected set; }
    public string? ErrorCode { get; protected set; }
    public string? ErrorMessage { get; protected set; }

    /// <summary>
    /// Protected so the generic subclass can call it, while outside code must go through Success or
    /// Failure.
    /// </summary>
    protected FavoritesResult() { }

    public static FavoritesResult Success() => new() { IsSuccess = true };
    public static FavoritesResult Failure(string code, string message) => new() { IsSuccess = false, ErrorCode = code, ErrorMessage = message };
}

/// <summary>
/// Ergebnis einer Favoriten-Operation mit Daten.
/// </summary>
public class FavoritesResult<T> : FavoritesResult
{
    public T? Data { get; private set; }

    private FavoritesResult() { }

    public static FavoritesResult<T> Success(T? data) => new() { IsSuccess = true, Data = data };
    /// <summary>
    /// The new modifier hides the base Failure, so FavoritesResult&lt;int&gt;.Failure returns the
    /// generic type, with Data left at its default, for example 0 for int.
    /// </summary>
    public static new FavoritesResult<T> Failure(string code, string message) => new() { IsSuccess = false, ErrorCode = code, ErrorMessage = message };
}

/// <summary>
/// Produkt-DTO für Favoriten-Liste.
/// </summary>
public class FavoriteProductDto
{
    public Guid FavoriteId { get; set; }
    public Guid ProductId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public string? ShortDescription { get; set; }
    public string StudioName { get; set; } = string.Empty;
    public string? IconUrl { get; set; }
    public string? CategoryName { get; set; }
    public bool IsFree { get; set; }
    public bool HasPaidTier { get; set; }
    public decimal? Price { get; set; }
    public decimal AverageRating { get; set; }
    public int ReviewCount { get; set; }
    public int DownloadCount { get; set; }
    public DateTime AddedAt { get; set; }
}

/// <summary>
/// Favoriten-Anzahl-DTO.
/// </summary>
public class FavoritesCountDto
{
    public int Count { get; set; }
}

/// <summary>
/// Antwort des Server-Health-Checks.
/// </summary>
public class ServerHealthWord
{
    public string? Status { get; set; }
    public string? Environment { get; set; }
    public DateTime Timestamp { get; set; }
}
