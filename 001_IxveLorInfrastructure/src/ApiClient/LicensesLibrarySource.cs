namespace IxveLor.Infrastructure.ApiClient;

/// <summary>Case 7 licenses-library outcome; the display transition is decided
/// from <see cref="State"/>.</summary>
public sealed record LibraryLicensesResult(
    LibrarySourceState State,
    List<UserLicenseDto>? Data,
    DateTime? SavedAtUtc,
    string? ErrorCode,
    string? ErrorMessage);

/// <summary>Provider-agnostic licenses-library coordinator: only the fetch
/// delegate is injected — the last-good snapshot is kept in
/// <see cref="OfflineViewStore"/>, and the result taxonomy
/// (<see cref="LibraryLicensesResult.State"/>) is the coordinator's single
/// meaning vocabulary.</summary>
public sealed class LibraryLicensesData
{
    private readonly Func<CancellationToken, Task<LicenseApiResult<List<UserLicenseDto>>>> _fetch;
    private readonly OfflineViewStore _store;

    public LibraryLicensesData(
        Func<CancellationToken, Task<LicenseApiResult<List<UserLicenseDto>>>> fetch,
        OfflineViewStore store)
    {
        _fetch = fetch ?? throw new ArgumentNullException(nameof(fetch));
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>Live fetch + Case 7 last-good fallback over the injected
    /// store.</summary>
    public async Task<LibraryLicensesResult> LoadAsync(CancellationToken ct = default)
    {
        // The fetch delegate is expected to report failure through the result; an exception it
        // throws is not caught here.
        var result = await _fetch(ct).ConfigureAwait(false);
        if (result.IsSuccess && result.Data is not null)
        {
            // Only a successful fetch overwrites the snapshot, including an empty list, so a later
            // offline load of an empty account shows as Empty.
            _store.Save("licenses", result.Data);
            return new LibraryLicensesResult(
                result.Data.Count > 0 ? LibrarySourceState.Fresh : LibrarySourceState.Empty,
                result.Data,
                null, null, null);
        }

        // The stored snapshot is served only for errors that ShouldServeStored accepts; any other
        // error falls to Unavailable with no cached data.
        if (!result.IsSuccess
            && OfflineViewStore.ShouldServeStored(result.IsSuccess, result.ErrorCode))
        {
            var stored = _store.Load<List<UserLicenseDto>>(
                "licenses", out var outcome);
            if (outcome == StoredViewOutcome.Loaded && stored?.Value is not null)
            {
                // The error code is kept alongside the cached data so the UI can say why it is
                // offline. SavedAt lets it show how old the data is.
                return new LibraryLicensesResult(
                    stored.Value.Count > 0 ? LibrarySourceState.Stored : LibrarySourceState.Empty,
                    stored.Value, stored.SavedAt,
                    result.ErrorCode, result.ErrorMessage);
            }

            // A snapshot dropped because its stored schema no longer fits is reported on its own,
            // separately from having no snapshot at all.
            if (outcome == StoredViewOutcome.SchemaDiscarded)
                return new LibraryLicensesResult(LibrarySourceState.SchemaDiscarded,
                    null, null, result.ErrorCode, result.ErrorMessage);
            return new LibraryLicensesResult(LibrarySourceState.NoConnection,
                null, null, result.ErrorCode, result.ErrorMessage);
        }

        return new LibraryLicensesResult(LibrarySourceState.Unavailable,
            null, null, result.ErrorCode, result.ErrorMessage);
    }
}
