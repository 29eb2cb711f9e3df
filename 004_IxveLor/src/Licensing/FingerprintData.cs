namespace Licensing;

/// <summary>
/// Raw hardware identity values of the host together with its fingerprint.
/// </summary>
internal class FingerprintData
{
    /// <summary>
    /// Raw, unhashed values: PrimarySerial is the first processor serial, SecondarySerial the first
    /// board serial.
    /// </summary>
    public string PrimarySerial { get; set; } = string.Empty;

    public string SecondarySerial { get; set; } = string.Empty;

    public string MacAddress { get; set; } = string.Empty;

    public string MachineGuid { get; set; } = string.Empty;

    public string DiskSerial { get; set; } = string.Empty;

    public string UserSid { get; set; } = string.Empty;

    /// <summary>
    /// Fingerprint holds the hashed host fingerprint, which does not include MacAddress.
    /// </summary>
    public string Fingerprint { get; set; } = string.Empty;
}
