using IxveLor.Infrastructure.Installation;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Reads installed and updates and saves each successful result over its
/// stored copy — the sources behind the library panel and bar, named
/// operation semantics over the process views.
/// </summary>
/// <remarks>
/// A success answer, however empty,
/// replaces the copy; a no-connection reading falls back to the copy.
/// The machine identifier saves on a registered answer for the reinstall
/// picker, also read in no-connection. The machine identifier, the backend
/// address, the connection string, tokens are never exposed here. Each
/// operation, naming on one screen: Refresh refetches; Check selects
/// updates; Install is U-2011's, named beside them, never endpoints here.
/// </remarks>
public sealed class LibraryOfflineData
{
    /// <summary>The machine-identifier view's file key.</summary>
    public const string MachineIdView = "machine-id";
    private readonly IInstalledAndUpdatesSource _source;
    private readonly OfflineViewStore _store;

    /// <summary>
    /// Initializes the offline data over a source and a view store.
    /// </summary>
    /// <param name="source">The source, the backend key pages' pair.</param>
    /// <param name="store">The offline view store.</param>
    /// <exception cref="ArgumentNullException"><paramref name="source"/> or <paramref name="store"/> is null.</exception>
    public LibraryOfflineData(IInstalledAndUpdatesSource source, OfflineViewStore store)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>
    /// Loads both results — a refetch when the machine is registered, the
    /// stored copies when there is no connection, nothing otherwise.
    /// </summary>
    /// <param name="registration">The machine's registration result.</param>
    /// <param name="ct">The cancellation token.</param>
    /// <returns>The two results, never null.</returns>
    public async Task<LibraryOfflineResult> LoadAsync(MachineRegistrationResult registration, CancellationToken ct = default)
    {
        if (registration is null)
        {
            throw new ArgumentNullException(nameof(registration));
        }

        if (registration.IsRegistered)
        {
            // Saved before either fetch so the identifier is on disk even if a fetch throws or is
            // cancelled.
            _store.Save(MachineIdView, registration.MachineId);
            // Installed is fetched before updates and each falls back on its own, so one result
            // can be Fresh while the other is Stored or Unavailable.
            var installed = await FetchAsync(
                () => _source.GetInstalledProductsAsync(registration.MachineId, ct),
                "installed",
                registration).ConfigureAwait(false);

            var updates = await FetchAsync(
                () => _source.GetAvailableUpdatesAsync(registration.MachineId, ct),
                "updates",
                registration).ConfigureAwait(false);

            return new LibraryOfflineResult(installed, updates);
        }

        // With no connection no fetch is tried; the null error code marks a fallback that no
        // failed answer caused.
        if (registration.IsNoConnection)
        {
            return new LibraryOfflineResult(
                FromStored<InstalledProductDto>("installed", registration, null),
                FromStored<ProductUpdateDto>("updates", registration, null));
        }

        // Any other registration state: no fetch, no saved copy — a Refusal
        // view, nothing offers.
        return new LibraryOfflineResult(
            new LibrarySourceResult<List<InstalledProductDto>>(LibrarySourceState.Refusal, null, null, registration),
            new LibrarySourceResult<List<ProductUpdateDto>>(LibrarySourceState.Refusal, null, null, registration));
    }

    private async Task<LibrarySourceResult<List<TItem>>> FetchAsync<TItem>(
        Func<Task<InstallationResult<List<TItem>>>> fetch,
        string view,
        MachineRegistrationResult registration)
    {
        // Exceptions from the fetch, including cancellation, propagate and leave the saved copy
        // untouched.
        var answer = await fetch().ConfigureAwait(false);
        if (answer.IsSuccess && answer.Data is not null)
        {
            // An empty success list still overwrites the copy, so a later offline load shows Empty
            // rather than older items.
            _store.Save(view, answer.Data);
            return new LibrarySourceResult<List<TItem>>(
                answer.Data.Count > 0 ? LibrarySourceState.Fresh : LibrarySourceState.Empty,
                answer.Data,
                null,
                registration);
        }

        if (answer.IsSuccess)
        {
            // A success answer without data engages no offline rule
            // (OfflineViewStore, a `true` with null data) — Unavailable, and
            // the copy is untouched.
            return new LibrarySourceResult<List<TItem>>(
                LibrarySourceState.Unavailable, null, null, registration, answer.ErrorCode);
        }

        // Only failures the store accepts as offline fall back to the copy; any other failure is
        // Unavailable without reading it.
        if (OfflineViewStore.ShouldServeStored(answer.IsSuccess, answer.ErrorCode))
        {
            return FromStored<TItem>(view, registration, answer.ErrorCode);
        }

        return new LibrarySourceResult<List<TItem>>(
            LibrarySourceState.Unavailable, null, null, registration, answer.ErrorCode);
    }

    private LibrarySourceResult<List<TItem>> FromStored<TItem>(
        string view,
        MachineRegistrationResult registration,
        string? errorCode)
    {
        var stored = _store.Load<List<TItem>>(view, out var outcome);
        // A loaded copy whose value is null is treated like a missing copy and gives NoConnection.
        if (outcome == StoredViewOutcome.Loaded && stored?.Value is not null)
        {
            return new LibrarySourceResult<List<TItem>>(
                stored.Value.Count > 0 ? LibrarySourceState.Stored : LibrarySourceState.Empty,
                stored.Value,
                stored.SavedAt,
                registration,
                errorCode);
        }

        // A copy dropped for a schema mismatch stays distinct from no copy, so the view can tell
        // the two apart.
        if (outcome == StoredViewOutcome.SchemaDiscarded)
        {
            return new LibrarySourceResult<List<TItem>>(
                LibrarySourceState.SchemaDiscarded, null, null, registration, errorCode);
        }

        // Reached when no usable copy exists; the error code of the failed answer, if any, is
        // kept.
        return new LibrarySourceResult<List<TItem>>(
            LibrarySourceState.NoConnection, null, null, registration, errorCode);
    }
}
