using IxveLor.Infrastructure.Logging;
using Microsoft.Win32;

namespace IxveLor.Infrastructure.Installation.Msi;

/// <summary>One Windows Installer product as its Uninstall key records it.</summary>
public sealed class MsiRegistryInfo
{
    public Guid ProductCode { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public string? DisplayVersion { get; init; }
    public string? Publisher { get; init; }
    public string InstallLocation { get; init; } = string.Empty;
}

/// <summary>
/// Reads the Uninstall keys (machine, both registry views, and the user's) for products published
/// by us. Windows only; elsewhere the registry is empty.
/// </summary>
public sealed class MsiRegistryDetector
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string OurPublisher = "IxveLor";

    private readonly ILogger _logger;

    public MsiRegistryDetector(ILogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public List<MsiRegistryInfo> FindAllIxveLorProducts()
    {
        var found = new Dictionary<Guid, MsiRegistryInfo>();
        if (!OperatingSystem.IsWindows()) return new List<MsiRegistryInfo>();

        foreach (var (hive, view) in new[]
                 {
                     (RegistryHive.LocalMachine, RegistryView.Registry64),
                     (RegistryHive.LocalMachine, RegistryView.Registry32),
                     (RegistryHive.CurrentUser, RegistryView.Default),
                 })
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var uninstall = root.OpenSubKey(UninstallKey);
            if (uninstall is null) continue;

            foreach (var name in uninstall.GetSubKeyNames())
            {
                // Windows Installer products are keyed by their product code in braces.
                if (!Guid.TryParse(name.Trim('{', '}'), out var productCode) || found.ContainsKey(productCode)) continue;
                using var entry = uninstall.OpenSubKey(name);
                var publisher = entry?.GetValue("Publisher") as string;
                if (entry is null || publisher is null || !publisher.Contains(OurPublisher, StringComparison.OrdinalIgnoreCase)) continue;

                found[productCode] = new MsiRegistryInfo
                {
                    ProductCode = productCode,
                    DisplayName = entry.GetValue("DisplayName") as string ?? string.Empty,
                    DisplayVersion = entry.GetValue("DisplayVersion") as string,
                    Publisher = publisher,
                    InstallLocation = entry.GetValue("InstallLocation") as string ?? string.Empty,
                };
            }
        }

        _logger.Debug($"MSI registry scan: {found.Count} product(s) of ours.");
        return found.Values.ToList();
    }
}
