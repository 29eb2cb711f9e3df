namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// The one rule for whether a library result may offer the network actions
/// Refresh, Check for updates, and Install — one rule, one place.
/// </summary>
public static class LibrarySource
{
    /// <summary>
    /// True exactly for a <c>Fresh</c> result, or an empty result the server
    /// answered — an empty result read from a saved copy does not count.
    /// </summary>
    /// <typeparam name="T">The result's item type.</typeparam>
    /// <param name="result">The result to judge.</param>
    /// <returns>True when the network actions are correct.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="result"/> is null.</exception>
    public static bool NetworkActionsAvailable<T>(LibrarySourceResult<T> result)
    {
        if (result is null)
        {
            throw new ArgumentNullException(nameof(result));
        }

        // A Fresh result always holds at least one item, so it came from the server this run.
        if (result.State == LibrarySourceState.Fresh)
        {
            return true;
        }

        // Empty is also produced from a saved copy; only a null SavedAtUtc marks an empty list the
        // server just answered, so a stale empty copy offers nothing.
        return result.State == LibrarySourceState.Empty && result.SavedAtUtc is null;
    }
}
