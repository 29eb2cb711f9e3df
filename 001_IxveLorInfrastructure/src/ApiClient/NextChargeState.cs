/*
 * None means no charge, Known one exists; Unknown is default.
 */
namespace IxveLor.Infrastructure.ApiClient;

public enum NextChargeState
{
    Unknown,
    None,
    Known,
}
