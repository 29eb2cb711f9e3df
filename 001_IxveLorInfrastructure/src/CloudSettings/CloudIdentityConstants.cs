namespace IxveLor.Infrastructure.CloudSettings;

/// <summary>Identity words of the shared session.json.</summary>
public static class CloudIdentityConstants
{
    /// <summary>A signed-in session, as <see cref="CloudSettingsStore.WriteSession"/> writes it.</summary>
    public const string SessionStateAuthorized = ScopeNames.StateActive;
}
