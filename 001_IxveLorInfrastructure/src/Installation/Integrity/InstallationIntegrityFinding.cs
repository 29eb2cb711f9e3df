namespace IxveLor.Infrastructure.Installation.Integrity;

/// <summary>One measured point of the installation: its status, the path it was read from and a detail about the reading.</summary>
public sealed record InstallationIntegrityFinding(InstallationIntegrityPoint Point, InstallationIntegrityStatus Status, string Path, string Detail);
