namespace Licensing;

/// <summary>
/// The id under which this installation's agreements, consent and usage files are kept: the
/// signed-in user of the panel's session header (the panel keys the same folders by it).
/// </summary>
internal static class InstallationIdProvider
{
    /// <summary>The signed-in user's id, or <c>null</c> when the panel has no active session.</summary>
    internal static Guid? GetInstallationId()
    {
        CloudSettingsLoader.CloudSettingsHeader header = CloudSettingsLoader.CloudSettingsHeader.ReadHeader();
        return header != null && header.IsActive() ? header.DocumentId() : null;
    }
}
