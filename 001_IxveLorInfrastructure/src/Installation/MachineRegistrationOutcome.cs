/*
 * Machine registration results, separating server refusal from unavailable hardware id.
 */
namespace IxveLor.Infrastructure.Installation;

/// <summary>Итог регистрации машины.</summary>
public enum MachineRegistrationOutcome
{
    Registered,
    HardwareIdUnavailable,
    ServerRefused,
    NotIdentifiedYet,
}
