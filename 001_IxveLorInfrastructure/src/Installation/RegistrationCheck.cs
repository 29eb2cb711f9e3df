namespace IxveLor.Infrastructure.Installation;

/// <summary>
/// Scan state of the components file together with whether the component is registered.
/// </summary>
public readonly record struct RegistrationCheck(ComponentScanState State, bool IsRegistered);
