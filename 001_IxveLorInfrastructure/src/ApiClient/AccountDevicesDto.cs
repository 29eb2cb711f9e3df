namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// The account's device pool: every computer with the seats bound to it (the members the Devices
/// picture reads).
/// </summary>
public class AccountDevicesDto
{
    public List<AccountDeviceDto> Items { get; set; } = new();
}

/// <summary>One computer of the account and the apps holding a seat there.</summary>
public class AccountDeviceDto
{
    public Guid MachineId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string OperatingSystem { get; set; } = string.Empty;
    public DateTime? LastSeenAt { get; set; }
    /// <summary>Whose computer it is, as the server names it (read by DevicesPicture.ParseOwnership).</summary>
    public string? Ownership { get; set; }
    public string? OwnerDisplayName { get; set; }
    /// <summary>Whether the whole computer may be unbound now (read by DevicesPicture.ParseUnbind).</summary>
    public string? MachineUnbind { get; set; }
    public DateTime? MachineUnbindAllowedFrom { get; set; }
    public List<AccountDeviceBindingDto> Bindings { get; set; } = new();
}

/// <summary>One seat bound to a computer.</summary>
public class AccountDeviceBindingDto
{
    public Guid LicenseId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string PlanTier { get; set; } = string.Empty;
    public DateTime BoundAt { get; set; }
    public DateTime UnbindAllowedFrom { get; set; }
    /// <summary>Whether this seat may be unbound now (read by DevicesPicture.ParseUnbind).</summary>
    public string? Unbind { get; set; }
}
