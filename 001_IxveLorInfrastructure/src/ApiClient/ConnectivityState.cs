/*
 * Connectivity state, where the zero default Unknown differs from Offline.
 */
namespace IxveLor.Infrastructure.ApiClient;

public enum ConnectivityState
{
    Unknown,
    Online,
    Offline,
}
