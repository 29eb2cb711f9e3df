using System.Text.Json;
using IxveLor.Infrastructure.Installation.Models;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Plugin;

namespace IxveLor.Infrastructure.Installation;

/// <summary>
/// Reads the platform bundle's <c>components.json</c>: the plug-in DLLs the platform loads for
/// products delivered as a DLL rather than as a bundle of their own.
/// </summary>
public class PackageContentsManager
{
    public const string ComponentsFileName = "components.json";

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly string _componentsPath;
    private readonly ILogger _logger;

    public PackageContentsManager(ILogger logger, string? componentsPath = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _componentsPath = componentsPath
            ?? Path.Combine(AutodeskBundlePaths.PlatformBundle, InstallationConstants.DirectoryContents, ComponentsFileName);
    }

    public string ComponentsPath => _componentsPath;

    /// <summary>Missing file, parsed list (relative DLL paths made absolute), or unreadable file.</summary>
    public virtual async Task<ComponentScan> ScanComponentsAsync(CancellationToken ct = default)
    {
        if (!File.Exists(_componentsPath)) return ComponentScan.Missing();
        try
        {
            await using var stream = File.OpenRead(_componentsPath);
            var items = await JsonSerializer.DeserializeAsync<List<ComponentInfo>>(stream, Json, ct).ConfigureAwait(false)
                        ?? new List<ComponentInfo>();
            var baseDir = Path.GetDirectoryName(_componentsPath)!;
            foreach (var item in items)
            {
                if (!string.IsNullOrWhiteSpace(item.DllPath) && !Path.IsPathRooted(item.DllPath))
                {
                    item.DllPath = Path.GetFullPath(Path.Combine(baseDir, item.DllPath.Replace('/', Path.DirectorySeparatorChar)));
                }
            }

            return ComponentScan.Parsed(items.Where(i => !string.IsNullOrWhiteSpace(i.ProductSlug)).ToList());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger.Warning($"components.json unreadable at '{_componentsPath}': {ex.GetType().Name}: {ex.Message}");
            return ComponentScan.Unreadable();
        }
    }
}
