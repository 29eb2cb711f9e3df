namespace IxveLor.Infrastructure.Plugin;

/// <summary>Trusted-path list and SECURELOAD value of one profile registry key.</summary>
public sealed record TrustedPathsOfProfile(
    string RegistryKey,
    IReadOnlyList<string> Paths,
    int? SecureLoad);

/// <summary>A profile's trusted-path list before and after a change.</summary>
public sealed record TrustedPathChange(
    string RegistryKey,
    string Before,
    string After,
    int? SecureLoad);
