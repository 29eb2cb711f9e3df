/*
 * Makes sure a given folder appears in the TRUSTEDPATHS value of every AutoCAD profile in the
 * current user's registry, appending it only where it is missing and reporting each edit. It also
 * reads back TRUSTEDPATHS and SECURELOAD per profile. Ensure walks the release, product and
 * profile keys, hands the list editing to WithPath, and writes only when the list string actually
 * changes. RestartRequired turns the edits into a restart hint when AutoCAD is running.
 */
using IxveLor.Infrastructure.SdkGateway;
using Microsoft.Win32;

namespace IxveLor.Infrastructure.Plugin;

/// <summary>
/// Держит путь бандла платформы в TRUSTEDPATHS каждого профиля AutoCAD текущего пользователя
/// (<c>HKCU\SOFTWARE\Autodesk\AutoCAD\&lt;версия&gt;\&lt;продукт&gt;\Profiles\&lt;профиль&gt;\Variables</c>).
/// Добавляет только недостающее; чужие пути списка не трогает.
/// </summary>
public static class AutoCadTrustedPathService
{
    /// <summary>
    /// Unlike the scan code, these keys are read from HKCU, not HKLM.
    /// </summary>
    private const string AutoCadRoot = @"SOFTWARE\Autodesk\AutoCAD";
    private const string ProfilesSubKey = "Profiles";
    private const string VariablesSubKey = "Variables";
    public const string TrustedPathsValueName = "TRUSTEDPATHS";

    /// <summary>Одна правка: профиль, в который добавлен путь.</summary>
    public sealed record Change(string ProfileKeyPath, string OldValue, string NewValue);

    /// <summary>Добавляет путь во все профили, где его нет; возвращает сделанные правки.</summary>
    public static IReadOnlyList<Change> Ensure(string trustedPath, Action<string> log)
    {
        // A blank path is rejected before any registry access. Registry exceptions from opening or
        // writing are not caught in this method and reach the caller.
        ArgumentException.ThrowIfNullOrWhiteSpace(trustedPath);
        ArgumentNullException.ThrowIfNull(log);
        var changes = new List<Change>();
        if (!OperatingSystem.IsWindows())
            return changes;

        using var root = Registry.CurrentUser.OpenSubKey(AutoCadRoot);
        if (root is null)
        {
            log("AutoCadTrustedPathService: AutoCAD в реестре пользователя не найден — правок нет");
            return changes;
        }

        foreach (var release in root.GetSubKeyNames())
        {
            using var releaseKey = root.OpenSubKey(release);
            if (releaseKey is null) continue;
            foreach (var product in releaseKey.GetSubKeyNames())
            {
                using var profiles = releaseKey.OpenSubKey(product + "\\" + ProfilesSubKey);
                if (profiles is null) continue;
                foreach (var profile in profiles.GetSubKeyNames())
                {
                    var path = $@"{AutoCadRoot}\{release}\{product}\{ProfilesSubKey}\{profile}\{VariablesSubKey}";
                    // The parent keys are opened read-only, so the Variables key is reopened from
                    // HKCU by its full path with write access. A profile without Variables is
                    // skipped.
                    using var variables = Registry.CurrentUser.OpenSubKey(path, writable: true);
                    if (variables is null) continue;
                    // A missing or non-string TRUSTEDPATHS is treated as an empty list.
                    var old = variables.GetValue(TrustedPathsValueName) as string ?? string.Empty;
                    var updated = WithPath(old, trustedPath);
                    // Because the strings are compared, a profile that already holds the path is
                    // left untouched, with its original formatting.
                    if (updated == old) continue;
                    // The value is written as REG_SZ whatever the type of the old value was.
                    variables.SetValue(TrustedPathsValueName, updated, RegistryValueKind.String);
                    changes.Add(new Change(@"HKCU\" + path, old, updated));
                    log($"AutoCadTrustedPathService: {trustedPath} добавлен в TRUSTEDPATHS {release}\\{product}\\{profile}");
                }
            }
        }

        return changes;
    }

    /// <summary>
    /// Список TRUSTEDPATHS (через «;») с путём: без изменений, если путь уже есть (без учёта
    /// регистра и завершающего «\»), иначе путь дописан в конец.
    /// </summary>
    public static string WithPath(string trustedPaths, string path)
    {
        // Entries are trimmed and empty ones dropped. The match ignores case and trailing
        // backslashes on both sides.
        var entries = (trustedPaths ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var wanted = path.Trim().TrimEnd('\\');
        if (entries.Any(e => string.Equals(e.TrimEnd('\\'), wanted, StringComparison.OrdinalIgnoreCase)))
            return trustedPaths ?? string.Empty;
        // When the path is missing, the list is rebuilt from the cleaned entries plus the trimmed
        // path, which keeps its own trailing backslash. Example: "C:\A; ;" with "D:\P" becomes
        // "C:\A;D:\P".
        return string.Join(";", entries.Append(path.Trim()));
    }

    /// <summary>
    /// TRUSTEDPATHS и SECURELOAD каждого профиля текущего пользователя; <paramref name="release"/> —
    /// только эта версия (null — все).
    /// </summary>
    public static IReadOnlyList<TrustedPathsOfProfile> ReadTrustedPaths(string? release)
    {
        var result = new List<TrustedPathsOfProfile>();
        if (!OperatingSystem.IsWindows())
            return result;

        using var root = Registry.CurrentUser.OpenSubKey(AutoCadRoot);
        if (root is null)
            return result;
        foreach (var releaseName in root.GetSubKeyNames())
        {
            // The release filter is an exact key-name match that ignores case; null reads every
            // release.
            if (release is not null && !string.Equals(releaseName, release, StringComparison.OrdinalIgnoreCase)) continue;
            using var releaseKey = root.OpenSubKey(releaseName);
            if (releaseKey is null) continue;
            foreach (var product in releaseKey.GetSubKeyNames())
            {
                using var profiles = releaseKey.OpenSubKey(product + "\\" + ProfilesSubKey);
                if (profiles is null) continue;
                foreach (var profile in profiles.GetSubKeyNames())
                {
                    var path = $@"{AutoCadRoot}\{releaseName}\{product}\{ProfilesSubKey}\{profile}\{VariablesSubKey}";
                    // Opened read-only: this method never writes.
                    using var variables = Registry.CurrentUser.OpenSubKey(path);
                    if (variables is null) continue;
                    var paths = (variables.GetValue(TrustedPathsValueName) as string ?? string.Empty)
                        .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    // SECURELOAD is accepted as a DWORD or as a numeric string; any other type, or
                    // a missing value, gives null.
                    int? secureLoad = variables.GetValue("SECURELOAD") switch
                    {
                        int number => number,
                        string text when int.TryParse(text, out var parsed) => parsed,
                        _ => null,
                    };
                    result.Add(new TrustedPathsOfProfile(@"HKCU\" + path, paths, secureLoad));
                }
            }
        }

        return result;
    }

    /// <summary>Запущенный AutoCAD читает TRUSTEDPATHS при старте: после правок его нужно перезапустить.</summary>
    public static bool RestartRequired(IReadOnlyList<Change> changes)
        => changes is { Count: > 0 } && AutoCadPresence.IsRunning();
}
