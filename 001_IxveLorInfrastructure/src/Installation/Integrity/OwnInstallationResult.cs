namespace IxveLor.Infrastructure.Installation.Integrity;

/// <summary>
/// Bir kurulumun kendi kurulumu olup olmadığı yorumu: hangi programın hangi kurulumu, nasıl çıktığı.
/// </summary>
public sealed record OwnInstallationResult(InstalledProgram? Program, OwnInstallationOutcome Outcome);
