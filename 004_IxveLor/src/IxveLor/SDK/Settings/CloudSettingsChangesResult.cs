/*
 * Holds the answer to CloudSettingsClient.Changes: an outcome, the space version to resume from,
 * and the matching documents, built only through the three internal factories.
 */
namespace IxveLor.SDK.Settings;

/// <summary>Result of an incremental changes query against the local cached state.</summary>
public sealed class CloudSettingsChangesResult
{
    /// <summary>
    /// One shared empty array backs every Unavailable and NotAddressable result, so those results
    /// allocate no list of their own.
    /// </summary>
    internal static readonly IReadOnlyList<CloudSettingsDocument> EmptyItems =
        new CloudSettingsDocument[0];

    internal CloudSettingsChangesResult(
        CloudSettingsChangesOutcome outcome,
        long spaceVersion,
        IReadOnlyList<CloudSettingsDocument> items)
    {
        Outcome = outcome;
        SpaceVersion = spaceVersion;
        Items = items;
    }

    public CloudSettingsChangesOutcome Outcome { get; }
    /// <summary>The space version a caller continues from with the next changes call.</summary>
    public long SpaceVersion { get; }
    public IReadOnlyList<CloudSettingsDocument> Items { get; }

    internal static CloudSettingsChangesResult Ok(
        long spaceVersion, IReadOnlyList<CloudSettingsDocument> items) =>
        new(CloudSettingsChangesOutcome.Ok, spaceVersion, items);

    /// <summary>
    /// Failure outcomes report space version 0 and no items, so SpaceVersion is only meaningful
    /// when Outcome is Ok.
    /// </summary>
    internal static CloudSettingsChangesResult Unavailable() =>
        new(CloudSettingsChangesOutcome.Unavailable, 0, EmptyItems);

    internal static CloudSettingsChangesResult NotAddressable() =>
        new(CloudSettingsChangesOutcome.NotAddressable, 0, EmptyItems);
}
