using System.Globalization;
using System.Text;

namespace IxveLor.Infrastructure.Updates;

/// <summary>
/// Пометка «Закрытие панели при установке обновления»: файл с версией обновления,
/// временем записи и идентификаторами процессов AutoCAD, за которые держится панель.
/// </summary>
public static class PanelCloseHold
{
    /// <summary>Имя файла пометки.</summary>
    public const string FileName = "panel-close-hold.txt";

    /// <summary>Переопределение корня — только для тестов.</summary>
    public static string? RootOverride;

    private const string VersionKey = "version";
    private const string ClosedKey = "closedUtc";
    private const string PidsKey = "pids";

    public static string FilePath() => Path.Combine(Root(), FileName);

    /// <summary>
    /// Записать пометку для указанных процессов AutoCAD.
    /// Без процессов AutoCAD пометка не пишется.
    /// </summary>
    /// <param name="mandatoryVersion">Версия, в которую панель обновится.</param>
    public static void Write(string mandatoryVersion, IReadOnlyCollection<int> acadPids)
    {
        ArgumentNullException.ThrowIfNull(mandatoryVersion);
        ArgumentNullException.ThrowIfNull(acadPids);
        // No AutoCAD processes means there is nothing to hold, so no file is written and an older
        // marker stays in place.
        if (acadPids.Count == 0)
            return;

        var body = new StringBuilder();
        body.Append(VersionKey).Append('=').Append(mandatoryVersion).AppendLine();
        // The round-trip "o" format with the invariant culture makes the timestamp independent of
        // the machine locale.
        body.Append(ClosedKey).Append('=')
            .Append(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)).AppendLine();
        // Pids are stored comma-separated, e.g. "pids=1234,5678"; ReadPids splits on the same
        // separator.
        body.Append(PidsKey).Append('=').AppendLine(string.Join(",", acadPids));

        var path = FilePath();
        var dir = Path.GetDirectoryName(path);
        // The directory is created first, because WriteAllText fails when the folder is missing.
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // UTF-8 без BOM.
        File.WriteAllText(path, body.ToString(), new UTF8Encoding(false));
    }

    /// <summary>Снять пометку. Отсутствие файла — не ошибка.</summary>
    public static void Clear()
    {
        try
        {
            // File.Delete does not throw for a missing file; IO and access errors are swallowed,
            // so Clear never fails.
            File.Delete(FilePath());
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Версия из пометки; false — пометки нет или в ней нет версии.
    /// </summary>
    public static bool TryReadVersion(out string mandatoryVersion)
    {
        mandatoryVersion = string.Empty;
        var entries = ReadAll();
        // A marker without a version line counts as no marker at all.
        if (entries.Count == 0 || !entries.TryGetValue(VersionKey, out var version))
            return false;

        mandatoryVersion = version;
        return true;
    }

    private static string Root() => RootOverride ?? RegistrationStore.RegistrationStoreRoot(RegistrationStore.DataRoot());

    /// <summary>
    /// Читает пометку; при отсутствии файла или ошибке чтения — пустой набор.
    /// </summary>
    private static Dictionary<string, string> ReadAll()
    {
        try
        {
            // Any read failure yields an empty set, so callers treat an unreadable marker as
            // absent.
            return !File.Exists(FilePath())
                ? new Dictionary<string, string>(StringComparer.Ordinal)
                : Parse(File.ReadAllLines(FilePath()));
        }
        catch (IOException)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
        catch (UnauthorizedAccessException)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Держит ли пометка указанный процесс AutoCAD: нужна и версия, и его pid в списке.
    /// </summary>
    public static bool HoldsAcad(int acadPid)
    {
        // Pids alone are not enough; without a version the marker holds nothing.
        if (!TryReadVersion(out _))
            return false;

        return ReadPids().Contains(acadPid);
    }

    /// <summary>
    /// Разбор строк вида ключ=значение; строки без ключа пропускаются,
    /// нераспознанные ключи сохраняются как есть.
    /// </summary>
    public static Dictionary<string, string> Parse(string[] lines)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in lines)
        {
            var separator = line.IndexOf('=');
            // A value of 0 means a line starting with '=' (empty key), and -1 means no separator;
            // both are skipped.
            if (separator <= 0)
                continue;

            // Only the first '=' splits the line, so values may contain '='; a repeated key keeps
            // its last value.
            result[line.Substring(0, separator)] = line.Substring(separator + 1);
        }

        return result;
    }

    private static HashSet<int> ReadPids()
    {
        var set = new HashSet<int>();
        if (!ReadAll().TryGetValue(PidsKey, out var csv))
            return set;

        foreach (var token in csv.Split(','))
        {
            // Unparsable tokens are skipped rather than failing the whole list, e.g. "12,x,34"
            // gives {12, 34}.
            if (int.TryParse(token.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid))
                set.Add(pid);
        }

        return set;
    }
}
