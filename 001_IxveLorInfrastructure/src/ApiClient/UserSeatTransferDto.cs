namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// DTO for the user seat-transfer API response.
/// </summary>
public class UserSeatTransferDto
{
    public Guid LicenseId { get; set; }

    public Guid MachineId { get; set; }

    public DateTime HolderUntil { get; set; }

    /// <summary>
    /// Nullable, so a missing count stays distinct from zero transfers left.
    /// </summary>
    public int? TransfersLeftToday { get; set; }

    public bool Counted { get; set; }
}
