namespace IxveLor.Infrastructure.CloudSettings;

/// <summary>
/// Words of the shared cloud-settings tree (session.json, spaces, index.json, orgs.json) that the
/// panel and the SDK both read.
/// </summary>
public static class ScopeNames
{
    /// <summary>
    /// Scope names given to <see cref="CloudSettingsStore.SpaceDirName"/>: the engine's own words
    /// ("product", "studio", "org") and the server's scope kinds as <see cref="ApiClient.CloudSettingsScopeKind"/>
    /// names them, so a pushed space and a pulled space land in the same directory.
    /// </summary>
    public const string Personal = "product";
    public const string PersonalMulti = "Product";
    public const string Team = "studio";
    public const string TeamMulti = "Studio";
    public const string Organization = "org";
    public const string OrganizationMulti = "Organization";

    /// <summary>session.json state: signed in, or signed out.</summary>
    public const string StateActive = "Active";
    public const string StateSignedOut = "SignedOut";

    /// <summary>Feature id announced in session.json.</summary>
    public const string FID_SETTINGS_SYNC = "settingsSync";

    /// <summary>A cached document that matches the cloud.</summary>
    public const string CacheDelivered = "Converged";

    /// <summary>Org access when the roster gives none (the server's default).</summary>
    public const string MembershipListed = "Read";
}
