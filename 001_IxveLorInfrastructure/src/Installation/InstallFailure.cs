/*
 * Classifies install error codes as user cancellations by exact, case-sensitive match.
 */
namespace IxveLor.Infrastructure.Installation;

public static class InstallFailure
{
    public static bool IsUserCancellation(string errorCode)
        => errorCode is "CANCELLED" or "CANCELLED_BY_USER" or "AGREEMENT_DECLINED";
}
