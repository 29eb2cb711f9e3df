namespace IxveLor.SDK.Settings;

/// <summary>
/// One field-level difference shown with a conflict prompt.
/// </summary>
public sealed class CloudSettingsFieldDifference
{
    public CloudSettingsFieldDifference(string field, string? localValue, string? cloudValue)
    {
        // A null field is rejected here, which is why SerializeDifferences substitutes an empty
        // string first.
        Field = field ?? throw new ArgumentNullException(nameof(field));
        LocalValue = localValue;
        CloudValue = cloudValue;
    }

    public string Field { get; }
    public string? LocalValue { get; }
    public string? CloudValue { get; }
}
