using System;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// How the errors tile reads.
/// </summary>
public static class ErrorsTile
{
    public const string Nothing = "—";

    /// <summary>
    /// The three optional lines are null on the plain-count path; LocalRefusalLine is also null
    /// when the server omits refusals.
    /// </summary>
    public sealed record Presentation(
        string LabelKey,
        string Headline,
        string? ParticipantsLine,
        string? ServerLine,
        string? LocalRefusalLine = null);

    /// <summary>
    /// The tile: the participant machine count with its breakdown lines when the
    /// server reports it, the plain error count otherwise.
    /// </summary>
    public static Presentation Compose(SystemStatus status, Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(status);
        ArgumentNullException.ThrowIfNull(loc);

        // A missing machine count means the server did not send the breakdown, so the tile falls
        // back to the raw error count under the plain label.
        if (status.ParticipantMachinesLast24Hours is not { } machines)
        {
            return new Presentation("Admin_Errors24h", status.ErrorsLast24Hours.ToString(), null, null);
        }

        // Missing signal or occurrence counts render as the dash, e.g. signals 3 and no
        // occurrences give "3" and "—".
        var participants = string.Format(
            loc("Admin_Errors24h_ParticipantsLineFmt"),
            Show(status.ParticipantSignalsLast24Hours),
            Show(status.ParticipantOccurrencesLast24Hours));

        var server = string.Format(
            loc("Admin_Errors24h_ServerLineFmt"),
            Show(status.ServerErrorSignalsLast24Hours),
            Show(status.ServerErrorOccurrencesLast24Hours));

        // The server may send no local refusal breakdown; then there is no line.
        var localRefusal = status.LocalRefusalSignalsLast24Hours is { } refusals
            ? string.Format(
                loc("Admin_Errors24h_LocalRefusalLineFmt"),
                refusals,
                Show(status.LocalRefusalOccurrencesLast24Hours))
            : null;

        // Label key switches with the headline so the caption says machines, not errors.
        return new Presentation(
            "Admin_Errors24h_ParticipantMachines",
            machines.ToString(),
            participants,
            server,
            localRefusal);
    }

    /// <summary>
    /// What an entry says it reaches.
    /// </summary>
    public static string Reach(IncidentItem incident, Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(incident);
        ArgumentNullException.ThrowIfNull(loc);

        // Server-group incidents have no per-machine reach, so a fixed text replaces the counts.
        if (incident.IsServerGroup)
        {
            return loc("Admin_Incident_ServerReach");
        }

        var unknown = loc("Monitoring_Unknown");

        // Each missing count is replaced independently, e.g. 4 machines and unknown users.
        return string.Format(
            loc("Admin_Incident_ReachFmt"),
            incident.DistinctMachines?.ToString() ?? unknown,
            incident.DistinctUsers?.ToString() ?? unknown);
    }

    /// <summary>
    /// The number the tile shows: participant-measured machines when
    /// the server says how many, the error count otherwise.
    /// </summary>
    public static int Count(SystemStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);

        // Must agree with Compose's headline, which picks the same value by the same null test.
        return status.ParticipantMachinesLast24Hours ?? status.ErrorsLast24Hours;
    }

    /// <summary>
    /// Keeps the unknown marker a single constant shared by every line.
    /// </summary>
    private static string Show(int? value) => value?.ToString() ?? Nothing;
}
