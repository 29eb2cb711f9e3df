/*
 * Defines overall home state, home issue kinds and own-chip update state.
 */
#nullable enable

using IxveLor.Infrastructure.Api.Models;

namespace Syberio.Commands.User;

public enum HomeState
{
    Unknown,
    AllGood,
    NeedsAttention,
    Offline,
    Checking
}

/// <summary>
/// There is no Unknown member here, so the default value is Updates.
/// </summary>
public enum HomeIssueKind
{
    Updates,
    TrialEnding,
    OfflineEnding
}

public enum OwnChipState
{
    Unknown,
    UpToDate,
    UpdateAvailable
}
