namespace IxveLor.Contracts.Licensing;

/// <summary>Reads enum values that travel on the wire by name.</summary>
public static class EnumWire
{
    /// <summary>
    /// Matches <paramref name="name"/> against the declared member names, ignoring case. A null,
    /// empty, numeric or unknown name gives <paramref name="fallback"/>.
    /// </summary>
    public static TEnum FromWireName<TEnum>(string? name, TEnum fallback) where TEnum : struct, Enum
    {
        if (string.IsNullOrWhiteSpace(name))
            return fallback;

        foreach (string member in Enum.GetNames<TEnum>())
        {
            if (string.Equals(member, name.Trim(), StringComparison.OrdinalIgnoreCase))
                return Enum.Parse<TEnum>(member);
        }

        return fallback;
    }
}

public static class LicenseCheckStatuses
{
    /// <summary>An int the enum does not declare reads as <see cref="LicenseCheckStatus.Unknown"/>.</summary>
    public static LicenseCheckStatus FromWire(int value) =>
        Enum.IsDefined(typeof(LicenseCheckStatus), value) ? (LicenseCheckStatus)value : LicenseCheckStatus.Unknown;
}

public static class UpdateCheckCompletenesses
{
    /// <summary>An int the enum does not declare reads as <see cref="UpdateCheckCompleteness.Unknown"/>.</summary>
    public static UpdateCheckCompleteness FromWire(int value) =>
        Enum.IsDefined(typeof(UpdateCheckCompleteness), value) ? (UpdateCheckCompleteness)value : UpdateCheckCompleteness.Unknown;
}
