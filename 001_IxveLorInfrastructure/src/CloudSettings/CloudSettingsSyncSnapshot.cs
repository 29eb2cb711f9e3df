/*
 * Carries a read-only record of sync state: two counts, an optional pull time and an error string,
 * all fixed by the constructor and exposed unchanged through getters.
 */
using System;

namespace IxveLor.Infrastructure.CloudSettings;

public sealed class CloudSettingsSyncSnapshot
{
    private readonly int _pendingCount;
    private readonly int _conflictCount;
    private readonly DateTime? _lastPullUtc;
    private readonly string _lastError;

    /// <summary>
    /// Being internal, only code in this assembly can create it; arguments are stored without
    /// validation, so negative counts or a null error pass through.
    /// </summary>
    internal CloudSettingsSyncSnapshot(int pendingCount, int conflictCount, DateTime? lastPullUtc, string lastError)
    {
        _pendingCount = pendingCount;
        _conflictCount = conflictCount;
        _lastPullUtc = lastPullUtc;
        _lastError = lastError;
    }

    public int PendingCount => _pendingCount;

    public int ConflictCount => _conflictCount;

    public DateTime? LastPullUtc => _lastPullUtc;

    public string LastError => _lastError;
}
