namespace IxveLor.Infrastructure.Installation.Attempts;

/// <summary>Operation names the installer front ends pass to <see cref="InstallAttempts.Begin"/>.</summary>
public static class InstallAttemptOperations
{
    public const string Install = "Install";
    public const string Update = "Update";
    public const string Remove = "Uninstall";
    public const string Repair = "Repair";
}
