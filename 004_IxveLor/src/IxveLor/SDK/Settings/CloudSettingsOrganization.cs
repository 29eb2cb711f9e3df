namespace IxveLor.SDK.Settings;

/// <summary>The participant's active organization and its access for one product.</summary>
public sealed class CloudSettingsOrganization
{
    public CloudSettingsOrganization(Guid accountId, string name, CloudSettingsAccess access)
    {
        AccountId = accountId;
        // Name must be non-null; PanelOrganization passes the membership label.
        Name = name ?? throw new ArgumentNullException(nameof(name));
        Access = access;
    }

    public Guid AccountId { get; }
    public string Name { get; }
    public CloudSettingsAccess Access { get; }
}
