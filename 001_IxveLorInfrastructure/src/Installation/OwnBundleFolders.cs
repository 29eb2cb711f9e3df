using System.Text.Json;
using System.Linq;

namespace IxveLor.Infrastructure.Installation;

/// <summary>
/// Какие `.bundle` наши: общий бандл платформы и папки бандлов из записей
/// установленных продуктов.
/// </summary>
public static class OwnBundleFolders
{
    public const string PlatformAppsBundle = "IxveLorPlatformApps.bundle";

    /// <summary>Индекс наших папок по записи установленных продуктов.</summary>
    public static IReadOnlyList<string> From(InstalledProductsState? state)
    {
        // The shared platform bundle is always first, even with no state or a state that cannot be
        // read.
        var folders = new List<string> { PlatformAppsBundle };
        foreach (var record in state?.Items ?? [])
        {
            // Папка берётся из пути установки; без неё — из слага
            var folder = FolderOf(record.InstallPath);
            if (folder is null && !string.IsNullOrWhiteSpace(record.Slug))
            {
                // Example: slug "acme" gives "acme.bundle"; "acme.bundle" stays as is.
                folder = record.Slug.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase)
                    ? record.Slug
                    : record.Slug + ".bundle";
            }

            if (folder is null)
            {
                continue;
            }

            // Folder names are compared case-insensitively, so the same folder listed by two
            // records appears once.
            if (!folders.Contains(folder, StringComparer.OrdinalIgnoreCase))
            {
                folders.Add(folder);
            }
        }

        return folders;
    }

    /// <summary>
    /// Индекс наших папок по файлу записи установленных продуктов.
    /// </summary>
    /// <returns>
    /// Индекс — всегда: без файла или при сбое его чтения в нём только общий бандл.
    /// </returns>
    public static IReadOnlyList<string> FromStateFile(string statePath, Action<string>? log = null)
    {
        try
        {
            if (!File.Exists(statePath))
            {
                log?.Invoke($"OwnBundleFolders: записи панели нет ({statePath}) — наш только общий бандл");
                return From(null);
            }

            // A file holding JSON null yields null state here, which still gives the shared bundle
            // alone.
            return From(JsonSerializer.Deserialize<InstalledProductsState>(
                File.ReadAllText(statePath), Infrastructure.Serialization.InfrastructureJsonOptions.Indented));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            log?.Invoke($"OwnBundleFolders: запись панели не прочитана ({ex.GetType().Name}) — наш только общий бандл");
            return From(null);
        }
    }

    private static string? FolderOf(string installPath)
    {
        if (string.IsNullOrWhiteSpace(installPath))
        {
            return null;
        }

        // Trailing slashes are trimmed first; otherwise GetFileName would return an empty string
        // for "X.bundle\".
        var folder = Path.GetFileName(installPath.Trim().TrimEnd('\\', '/'));
        // A path whose last segment is not a .bundle folder yields null, and the caller then falls
        // back to the slug.
        return folder.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase) ? folder : null;
    }
}
