namespace IxveLor.Infrastructure.Security;

/// <summary>
/// Whether a directory is fit to hold files that an elevated process runs: only the machine
/// (SYSTEM, Administrators) may write into it. <see cref="Reason"/> says why it is unfit;
/// <see cref="OwnerRisk"/> names a risk that remains while it is fit (an owner outside the machine
/// accounts).
/// </summary>
public sealed record SecureDirectoryState(bool IsFit, string? Reason, string? OwnerRisk)
{
    public static SecureDirectoryState Unfit(string reason) => new(false, reason, null);
}
