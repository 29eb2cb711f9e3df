using System.Globalization;
using System.Text.RegularExpressions;

namespace IxveLor.Infrastructure.Installation;

/// <summary>
/// Имя ОС для подписей: <c>Windows 10 Pro 10.0.19045</c> вместо
/// платформенного <c>Microsoft Windows NT 10.0.19045.0</c>, которое ещё и врёт о
/// семействе: и Windows 10, и Windows 11 стоят как NT 10.0, отделяет их только
/// номер сборки.
/// </summary>
/// <remarks>
/// Имя и номер сборки читают из реестра; при сбое чтения — из
/// <see cref="Environment.OSVersion"/>.
/// </remarks>
public static class OsName
{
    /// <summary>Наибольшая длина имени вместе с версией.</summary>
    public const int MaxLength = 100;

    /// <summary>Первая сборка Windows 11.</summary>
    public const int FirstWindows11Build = 22000;

    private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
    private const string Windows10 = "Windows 10";

    /// <summary>Имя и версия текущей ОС.</summary>
    public static string Detect()
    {
        var version = Environment.OSVersion.Version;
        var build = version.Build;
        string? productName = null;

        try
        {
            // CurrentVersion несёт и ProductName, и числовую сборку в одном ключе
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(CurrentVersionKey);
            productName = key?.GetValue("ProductName") as string;
            if (int.TryParse(
                    key?.GetValue("CurrentBuildNumber") as string,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var realBuild))
            {
                // The registry build wins over the platform build, which can differ from the real
                // one.
                build = realBuild;
            }
        }
        catch (Exception ex) when (
            ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // Запасной путь ниже: имя семейства и сборка из платформы
        }

        // Major and minor always come from the platform; only the name and build can come from the
        // registry.
        return Compose(productName, version.Major, version.Minor, build);
    }

    /// <summary>
    /// Имя плюс <c>Major.Minor.Build</c>; без имени из реестра — имя семейства по версии.
    /// </summary>
    public static string Compose(string? productName, int major, int minor, int build)
    {
        var name = string.IsNullOrWhiteSpace(productName)
            ? FamilyName(major, minor, build)
            : FixWindows11(productName.Trim(), build);

        var version = string.Create(
            CultureInfo.InvariantCulture, $" {major}.{minor}.{build}");

        // Версия сохраняется целиком: слишком длинное имя обрезается
        if (name.Length + version.Length > MaxLength)
        {
            // Example: with version " 10.0.22631" (11 characters), the name is cut to 89
            // characters, so the result never exceeds 100.
            name = name[..(MaxLength - version.Length)].TrimEnd();
        }

        return name + version;
    }

    /// <summary>
    /// Разбирает сохранённое <see cref="Compose"/> поле обратно в имя и номер сборки.
    /// </summary>
    public static bool TryParse(string? stored, out string name, out int build)
    {
        name = string.Empty;
        build = 0;
        if (string.IsNullOrWhiteSpace(stored))
        {
            return false;
        }

        var match = Stored.Match(stored.Trim());
        if (!match.Success
            || !int.TryParse(match.Groups["major"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var major)
            || !int.TryParse(match.Groups["minor"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var minor)
            || !int.TryParse(match.Groups["build"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out build))
        {
            return false;
        }

        var raw = match.Groups["name"].Value;
        // Raw platform names such as "Microsoft Windows NT" are replaced by the family name, so
        // values stored from the platform string still read as Windows 10 or 11.
        name = RawPlatformNames.Contains(raw)
            ? FamilyName(major, minor, build)
            : FixWindows11(raw, build);
        return true;
    }

    /// <summary>
    /// Имя ОС для <b>отображения</b>: имя с переведённой редакцией и номер сборки
    /// по формату <paramref name="nameAndBuildFormat"/>.
    /// Нераспознанное <b>не переводится и не отбрасывается</b>.
    /// </summary>
    public static string Display(string? stored, string nameAndBuildFormat)
    {
        if (!TryParse(stored, out var name, out var build))
        {
            // Не наше поле — отдаётся как пришло
            return stored ?? string.Empty;
        }

        // The format receives the name as argument 0 and the build as argument 1.
        return string.Format(nameAndBuildFormat, TranslateEdition(name), build);
    }

    private static string TranslateEdition(string name)
    {
        // Longer prefixes come first so "Windows 11 Pro" yields the edition "Pro" instead of "11
        // Pro".
        foreach (var version in new[] { "Windows 11 ", "Windows 10 ", "Windows " })
        {
            if (!name.StartsWith(version, StringComparison.Ordinal))
            {
                continue;
            }

            var edition = name[version.Length..];
            if (!EditionKeys.TryGetValue(edition, out var key))
            {
                // An unknown edition keeps the whole name untranslated.
                return name;
            }

            return name[..version.Length] + IxveLor.Infrastructure.Localization.LocalizationService.Instance[key];
        }

        return name;
    }

    // Имя, затем Major.Minor.Build и необязательная ревизия
    private static readonly Regex Stored = new(
        @"^(?<name>.+?) (?<major>\d{1,3})\.(?<minor>\d{1,3})\.(?<build>\d{1,6})(?:\.\d+)?$",
        RegexOptions.CultureInvariant);

    private static readonly HashSet<string> RawPlatformNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Win32NT", "Microsoft Windows", "Microsoft Windows NT"
    };

    private static readonly Dictionary<string, string> EditionKeys = new(StringComparer.Ordinal)
    {
        ["Home Single Language"] = "Devices_EditionHomeSingleLanguage",
        ["Home"] = "Devices_EditionHome",
        ["Professional"] = "Devices_EditionProfessional",
        ["Enterprise"] = "Devices_EditionEnterprise",
    };

    private static string FixWindows11(string name, int build)
    {
        // A registry name can still say "Windows 10" on Windows 11 builds, so the build number
        // decides.
        if (build < FirstWindows11Build || !name.StartsWith(Windows10, StringComparison.OrdinalIgnoreCase))
        {
            return name;
        }

        // Example: "Windows 10 Pro" at build 22631 becomes "Windows 11 Pro".
        return "Windows 11" + name[Windows10.Length..];
    }

    private static string FamilyName(int major, int minor, int build) => major switch
    {
        10 when minor == 0 => build >= FirstWindows11Build ? "Windows 11" : Windows10,
        6 when minor == 3 => "Windows 8.1",
        6 when minor == 2 => "Windows 8",
        6 when minor == 1 => "Windows 7",
        _ => "Windows",
    };
}
